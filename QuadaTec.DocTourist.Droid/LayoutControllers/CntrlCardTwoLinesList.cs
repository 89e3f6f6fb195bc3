using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// list adapter of two-lines cards; the rows are read anew each time the list asks
    /// </summary>
    class CntrlCardTwoLinesList : BaseAdapter
    {
        /// <summary>
        /// the context passed to the constructor
        /// </summary>
        readonly Context context;

        /// <summary>
        /// gives the two lines of every row
        /// </summary>
        readonly Func<List<string[]>> rows;

        /// <summary>
        /// one row per entry: its description (the key without its leading id line) and its value
        /// </summary>
        /// <param name="context"></param>
        /// <param name="data"></param>
        public CntrlCardTwoLinesList(Context context, Dictionary<string, double> data)
            : this(context, () => data.Select(d => new[] { string.Join("\n", d.Key.Split('\n').Skip(1)), d.Value.ToString() }).ToList())
        {
        }

        /// <summary>
        /// one row per item of rows
        /// </summary>
        /// <param name="context"></param>
        /// <param name="rows"></param>
        public CntrlCardTwoLinesList(Context context, Func<List<string[]>> rows)
        {
            this.context = context;
            this.rows = rows;
        }

        public override int Count => rows().Count;

        public override Java.Lang.Object GetItem(int position) => null;

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.FromContext(context).Inflate(Resource.Layout.card_two_lines, parent, false);
            var row = rows()[position];
            view.FindViewById<TextView>(Resource.Id.txtLine1).Text = row[0];
            view.FindViewById<TextView>(Resource.Id.txtLine2).Text = row[1];
            return view;
        }
    }
}
