using System.Reflection;
using System.Linq.Expressions;

namespace DbProvider
{
    public class ColumnInfo2
    {
        public bool IsValid { get; private set; } = false;
        public PropertyInfo PropInfo { get; private set; } = null;
        public DbColumnAttribute DbAttr { get; private set; } = null;


        public ColumnInfo2(PropertyInfo prop_info, Expression expr = null)
        {
        }

    }
}
