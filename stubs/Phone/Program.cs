// Stand-in for the phone that hosts the app (Android with the Xamarin.Forms renderers): starts
// the app, reads one command a line from standard input and prints the screen after each.
namespace Phone
{
    public static class Program
    {
        public static void Main()
        {
            var phone = new Phone();
            phone.Start();
            Console.Write(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine("> " + line);
                try
                {
                    phone.Run(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
                Console.Write(phone.Screen());
            }
            phone.Run("sleep");
        }
    }
}
