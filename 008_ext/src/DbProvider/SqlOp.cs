/*
 * SQL operator strings used by the expression processors, such as IN as MatchIn's default. Every
 * Add overload has an empty body, so anything passed to it is discarded.
 */
namespace DbProvider {
    public class SqlOp : Ralsavel.Internal.LibCommon.EnumInitializer
    {
        public delegate void NullFunctionPointerNoOneUses();
        public const string Neq    = "<>";
        public const string Gt     = ">";
        public const string Lt     = "<";
        public const string Like   = "LIKE";
        public const string In     = "IN";
        public const string NotIn  = "NOT IN";

        public void Add(NullFunctionPointerNoOneUses o) {}
        public void Add<T>(T o) {}
        public void Add<T,V>(T a, V b){}
    }
}
