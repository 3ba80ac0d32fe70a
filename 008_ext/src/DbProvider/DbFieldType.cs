/*
 * Vendor-neutral column types, which each provider's ResolveTypeName turns into a SQL type name.
 */
namespace DbProvider
{
    public enum DbFieldType
    {
        SmallInteger,
        Integer,
        BigInteger,
        SmallSerial,
        Serial,
        BigSerial,
        Bool,
        Text,
        Uuid,
        Timestamp,
        ByteChunk,
        Float,
        Double,
    }
}
