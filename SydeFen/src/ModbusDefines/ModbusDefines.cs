/*
 * Enums for Modbus settings: byte order of register values, protocol exception and function codes
 * held as bytes, number and unit conversion choices, and the four data areas. Most public enums
 * carry Description attributes with display text that can differ from the member name, as
 * UshortShort shows "UshortINT". ExceptionCode and FunctionCode have no access modifier, so only
 * this assembly can use them.
 */
using System.ComponentModel;

namespace ModbusDefines
{
    public enum ByteOrderEnum { ABCD, BADC, CDAB, DCBA, AB, BA }
    /// <summary>
    /// Members are named with their numeric code as a suffix where one is given, and the explicit
    /// values make each member's byte equal its code.
    /// </summary>
    enum ExceptionCode : byte { IllegalFunction01 = 1, IllegalDataAddress02 = 2, IllegalDataValue03 = 3, SlaveDeviceFailure = 4, Acknowledge05 = 5, SlaveDeviceBusy06 = 6, NegativeAcknowledge07 = 7, MemoryParityError08 = 8, GatewayPathUnavailable10 = 10, GatewayTargetDeviceFailedToRespond11 = 11, ResponseCRCdidNotMatch = 21 };
    enum FunctionCode : byte { ReadCoils = 1, ReadDiscreteInputs = 2, ReadMultipleHoldingRegisters = 3, ReadInputRegisters = 4, WriteSingleCoil = 5, WriteSingleHoldingRegister = 6, WriteMultipleCoils = 15, WriteMultipleHoldingRegisters = 16, ReadFileRecord = 20, WriteFileRecord = 21, MaskWriteRegister = 22, ReadWriteMultipleRegisters = 23, ReadFIFO_Queue = 24 };

    /// <summary>
    /// Byte-backed with implicit values 0 to 5 in declaration order, so NO is 0 and is what an
    /// unset field holds.
    /// </summary>
    public enum NumberConversionEnum : byte
    {
        [Description("NO")]
        NO,
        [Description("UshortINT")]
        UshortShort,
        [Description("TwoUshortDintShort")]
        TwoUshortDintShort,
        [Description("TwoUshortRealShort")]
        TwoUshortRealShort,
        [Description("TwoUshortDintUshort")]
        TwoUshortDintUshort,
        [Description("TwoUshortRealUshort")]
        TwoUshortRealUshort
    }

    /// <summary>
    /// Implicit values NO = 0, FtoC = 1, CtoF = 2, so an unset field means no conversion.
    /// </summary>
    public enum UnitConversionEnum : byte
    {
        [Description("NO")]
        NO,
        [Description("FtoC")]
        FtoC,      // Fahren To Celcious
        [Description("CtoF")]
        CtoF         // Celcious To Fahren
    }
    /// <summary>
    /// Values are explicit so Coils through HoldingRegister stay 1 to 4 even if members are
    /// reordered, and Unknown = 0 is what a new field holds.
    /// </summary>
    public enum ModbusAreaEnum : byte
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("Coils (0000)")]
        Coils = 1,
        [Description("Discrete inputs (1000))")]
        DiscreteInputs = 2,
        [Description("Input registers (3000)")]
        InputRegisters = 3,
        [Description("Holding registers (4000)")]
        HoldingRegister = 4,
    }
}
