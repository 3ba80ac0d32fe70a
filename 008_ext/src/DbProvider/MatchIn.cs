/*
 * Processor for IN and NOT IN tests. Enumerable values are flattened into the current side, and
 * the side flips after each add while the left side holds exactly one item. Append rejects any
 * null and renders both sides by column name.
 */
using System.Collections;
using System.Linq;

namespace DbProvider
{
    public class MatchIn : ExprProcessor
    {
        public MatchIn() { Init(); }
        public MatchIn(string op) { Init(op); }
        void Init(string op = SqlOp.In) { _op = op; }
        protected override void AddImpl(dynamic o, Atom atom)
        {
            var list = _side == Side.Left ? _left : _right;
            // Strings implement IEnumerable, so a string value is added as its individual
            // characters.
            IEnumerable e = o as IEnumerable;
            if (e != null)
                list.AddRange(e.Cast<object>());
            else
                list.Add(o);
            // For example, adding a column puts it on the left and flips to the right; adding a
            // list then fills the right and flips once more.
            if (Left.Length == 1)
                ToggleSide();
        }

        public override PSql Append(PSql p)
        {
            // Unlike Match, NULL has no IS form here, so any null on either side throws.
            if (_left.Contains(null) || _right.Contains(null)) { throw new System.InvalidOperationException("Bad usage of MatchIn processor"); }

            var items_l = Left.Select(x => ColumnOrBoundParameter(p, x, ColumnFormat.Name)).ToArray();
            var items_r = Right.Select(x => ColumnOrBoundParameter(p, x, ColumnFormat.Name)).ToArray();

            p.Pieces.Add(Format(items_l, items_r, true));
            return p;
        }
    }
}
