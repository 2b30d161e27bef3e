namespace NorleRio
{
    /// <summary>
    /// Value types of the RWIS data records; the number is the type byte in the packet.
    /// </summary>
    public class DataRecord
    {
        public enum DataTypes { Bit, UInt8, UInt16, Int16, UInt32, Int32, Real, Double }
    }
}
