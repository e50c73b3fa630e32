/*
 * Carries one tag write request, its value, and the result code the write worker stores back.
 */
namespace OPC
{
    public class WriteObject
    {
        public int result = 0;

        public double Value = 0.0;
        public string Tag = "";

        public WriteObject(string Tag, double Value, int result)
        {
            this.Tag = Tag;
            this.Value = Value;
            this.result = result;
        }
    }
}
