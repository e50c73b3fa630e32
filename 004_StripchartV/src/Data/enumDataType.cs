/*
 * Names ten kinds of data source; the Serializable attribute lets values of this type appear in
 * serialized objects.
 */
using System;

namespace StripchartV.Data
{
    [Serializable]
    public enum enumDataType
    {
        OPC,
        Logix,
        Micro8xx,
        HoldReg,
        InputReg,
        Coil,
        DiscInput,
        S7,
        SLC500,
        PLC5
    }
}
