/*
 * Enumerations naming Modbus data areas, value formats and byte/word swap orders.
 */
using System;

namespace TCPModbus
{
    public enum enumModbusType { HoldingRegister, InputRegister, Coil, DiscreteInput };

    public enum enumModFormat { Decimal, Float, Int32 };
    public enum enumModSwap { None, ByteWord, Byte, Word };
}
