/*
 * Holds the domain, host name and credentials for one host, all empty by default.
 */
namespace OPC.DataElements
{
    public class Host
    {
        public string Domain = "";
        public string HostName = "";
        public string UserName = "";
        public string Password = "";

    }
}
