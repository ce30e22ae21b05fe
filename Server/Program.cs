namespace Torretra.MWS.Server
{
    public class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
