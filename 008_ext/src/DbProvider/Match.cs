/*
 * Comparison processor: each added item goes to the current side, left or right, and the side then
 * flips, so adds alternate. Append turns every item into a column reference or bound parameter and
 * adds the formatted comparison to the PSql. A NULL on either side turns = into IS, and <> or !=
 * into IS NOT. Insert and Update reuse the alternation but render with a fixed VALUES or =
 * operator and no NULL handling.
 */
using System.Linq;

namespace DbProvider
{
    public class Match : ExprProcessor
    {
        /// <summary>
        /// Only the column format is held here; _op, _side, _left and _right come from
        /// ExprProcessor.
        /// </summary>
        ColumnFormat _cf;
        public Match() { Init(); }
        public Match(string op = "=", ColumnFormat cf = ColumnFormat.Name) { Init(op, cf); }

        void Init(string op = "=", ColumnFormat cf = ColumnFormat.Name)
        {
            _op = op;
            _cf = cf;
        }

        protected override void AddImpl(dynamic o, Atom atom)
        {
            // The atom kind is ignored; placement depends only on the current side.
            var list = _side == Side.Left ? _left : _right;
            list.Add(o);
            ToggleSide();
        }

        public override PSql Append(PSql p)
        {
            var hasNull = false;
            // NULL is allowed only in a one-to-one comparison, such as a single column against a
            // NULL value.
            if (_left.Contains(null) || _right.Contains(null)) {
                // this will detect both IS NULL and IS NOT NULL cases
                if (_left.Count != 1 || _right.Count != 1)
                    throw new System.InvalidOperationException("Only single lvalue and rvalue allowed with expression containing NULL literal");
                hasNull = true;
            }

            if (hasNull) {
                switch (_op) {
                    case "=": _op = "IS"; break;
                    
                    case "<>":
                    case "!=": _op = "IS NOT"; break;

                    default:
                        throw new System.InvalidOperationException(Ralsavel.Internal.LibCommon._g.W("Invalid operator '{0}' in expression containing NULL literal", _op));
                }
            }

            var items_l = Left .Select(x => ColumnOrBoundParameter(p, x, _cf)).ToArray();
            var items_r = Right.Select(x => ColumnOrBoundParameter(p, x, _cf)).ToArray();

            // The third argument is true for every comparison without NULL. When NULL is present
            // both sides hold exactly one item, so it is false.
            var s = Format(items_l, items_r, !hasNull || Left.Length>1 && Right.Length>1);
            p.Pieces.Add(s);
            return p;
        }
    }

    public class Insert : Match
    {
        public Insert() { _op = "VALUES"; }

        public override PSql Append(PSql p)
        {
            // Uses ColumnOrBoundParameter's default column format rather than a configured one.
            var items_l = Left .Select(x => ColumnOrBoundParameter(p, x)).ToArray();
            var items_r = Right.Select(x => ColumnOrBoundParameter(p, x)).ToArray();
            // The third argument is true only when both sides hold more than one item.
            var s = Format(items_l, items_r, Left.Length>1 && Right.Length>1);
            p.Pieces.Add(s);
            return p;
        }
    }

    public class Update : Insert
    {
        /// <summary>
        /// Changes only the operator, keeping Insert's rendering.
        /// </summary>
        public Update() { _op = "="; }
    }
}
