/*
 * Starts the program by passing its command-line arguments and the HSPI type to
 * Hspi.Connector.Connect.
 */
namespace HSPI_RendarenTuya
{
    class Program
    {
        static void Main(string[] args)
        {
            Hspi.Connector.Connect<HSPI>(args);
        }
    }
}
