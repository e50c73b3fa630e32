/*
 * Holds one read result: tag, value as text, quality code and timestamp. The second constructor
 * sets only the tag.
 */
using System;

namespace OPC.DataElements
{
    public class OPCResult
    {
        public int Quality { get; set;}
        public string Value { get; set;}
        public string Tag { get; set;}
        public DateTime TimeStamp;

        public OPCResult()
        {

        }

        public OPCResult(string Tag)
        {
            this.Tag = Tag;
        }
    }

    
}
