// Stands in for OPCDA.NET's OPC.Common.Host: the machine and account an OPC server browse or
// connection is made on. The in-memory servers all sit on this machine, so nothing reads it.
namespace OPC.Common
{
    public class Host
    {
        public string Domain, HostName, UserName, Password;
    }
}
