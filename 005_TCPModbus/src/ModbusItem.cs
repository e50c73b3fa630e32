/*
 * Describes one Modbus point: its address, register type, number format and byte order, plus the
 * last value and time read. Setting the address, the type or a register format raises the shared
 * TCPModbus.SetupChange flag. Swap copies this point's 2 × LengthMult bytes from a response
 * buffer, starting at Index, and reorders them as ModSwap says.
 */
using System;

namespace TCPModbus
{
    public class ModbusItem
    {
        public bool Faulted = false;
        public int Address
        {
            get { return _Address; }
            set
            {
                // Zero or negative values are ignored, so the old address (initially 1) stays and
                // SetupChange is not raised.
                if (value > 0)
                {
                    _Address = value;
                    TCPModbus.SetupChange = true;
                }
            }
        }
        public ushort Index { get; set; }
        public ushort LengthMult { get; set; }

        public double Data { get; set; }
        public DateTime Time { get; set; }

        private enumModbusType _ModbusType;
        public enumModbusType ModbusType
        {
            get { return _ModbusType; }
            set
            {
                _ModbusType = value;
                TCPModbus.SetupChange = true;
            }
        }

        private enumModFormat _ModFormat;
        public enumModFormat ModFormat
        {
            get { return _ModFormat; }
            set
            {
                // This depends on ModbusType, so set the type first; non-register types are forced
                // to Decimal without raising SetupChange.
                if (ModbusType == enumModbusType.HoldingRegister || ModbusType == enumModbusType.InputRegister)
                {
                    _ModFormat = value;
                    TCPModbus.SetupChange = true;
                }
                else
                    _ModFormat = enumModFormat.Decimal;

                // LengthMult counts 16-bit registers: 1 for Decimal, 2 for Float or Int32, and
                // unchanged for any other format.
                if (ModFormat == enumModFormat.Decimal)
                    LengthMult = 1;
                else
                {
                    if (ModFormat == enumModFormat.Float || ModFormat == enumModFormat.Int32)
                        LengthMult = 2;
                }
            }
        }

        int _Address = 1;

        enumModSwap _ModSwap = enumModSwap.ByteWord;

        public enumModSwap ModSwap
        {
            get { return _ModSwap; }
            set
            {
                _ModSwap = value;
            }
        }

        public ModbusItem()
        {
            LengthMult = 1;
            Data = 0;
            Time = DateTime.Now;
        }

        public byte[] Swap(Byte[] result)
        {
            // Two bytes per register, so LengthMult 2 gives 4 bytes.
            Byte[] data = new Byte[2 * LengthMult];

            for (int i = 0; i < data.Length; i++)
            {

                if (ModSwap == enumModSwap.None)
                {
                    data[i] = result[Index + i];
                }
                else if (ModSwap == enumModSwap.ByteWord)
                {
                    // Reverses every byte: a,b,c,d become d,c,b,a.
                    data[i] = result[Index + data.Length - 1 - i];
                }
                else if (ModSwap == enumModSwap.Byte)
                {
                    // Swaps bytes within each word: a,b,c,d become b,a,d,c, and a,b becomes b,a.
                    int index = Index + data.Length - 3 - i;
                    // With 4 bytes and i = 2, Index+4-3-2 is Index-1, which wraps to Index+3.
                    if (index < Index)
                        index += data.Length;

                    data[i] = result[index];
                }
                else if (ModSwap == enumModSwap.Word)
                {
                    // Swaps the two words: a,b,c,d become c,d,a,b; a one-word a,b stays a,b.
                    int index = Index + 2 + i;
                    // With 4 bytes and i = 2, Index+4 wraps back to Index.
                    if (index >= Index + data.Length)
                        index -= data.Length;
                    data[i] = result[index];

                }
            }

            return data;
        }


    }
}
