/*
 * Binds a list of firm connection items to rows of an Android list, reusing a recycled row view
 * when one is passed in. Each row's logo comes from the firm licence entry keyed by the item's
 * firm name, decoded from a Base64 string. A default drawable is shown instead when there is no
 * entry, no logo string, or the decode returns null. The row's texts are then filled, and the
 * delete and edit buttons are wired to caller-supplied handlers shared by every row.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;

namespace ZendaLia.Droid
{
    public class FirmConnectionsAdapter : BaseAdapter<FirmConnectionItem>
    {
        readonly IList<FirmConnectionItem> _items;
        readonly Context _context;
        /// <summary>
        /// One delegate instance per button kind is reused for all rows, which is what lets the
        /// unsubscribe in GetView match and remove it.
        /// </summary>
        EventHandler onBtnDeleteClicked;
        EventHandler onBtnEditClicked;
        /// <summary>
        /// Created once from the context and used only to decode logo images.
        /// </summary>
        private DroidUtils dUtils;
       public FirmConnectionsAdapter(Context context, IList<FirmConnectionItem> items, EventHandler buttonDeleteClickHandler, EventHandler buttonEditClickHandler)
        {
            _items = items;
            _context = context;
            this.onBtnDeleteClicked = buttonDeleteClickHandler;
            this.onBtnEditClicked = buttonEditClickHandler;
            dUtils = new DroidUtils(context);
        }

        public override long GetItemId(int position)
        {
            // The row position doubles as the item id.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = _items[position];
            View view = convertView;
            // A recycled view still shows the previous item's logo, texts and tags, so every one
            // of them is overwritten below.
            if (view == null) // no view to re-use, create new
                view = LayoutInflater.FromContext(_context).Inflate(Resource.Layout.FirmConnectionListItem, parent, false);

            if(item.FirmList != null && !string.IsNullOrEmpty(item.FirmName) && item.FirmList.Count > 0 && item.FirmList.ContainsKey(item.FirmName))
            {
                string firmLogo = "";
                FirmLicenceItem f = null;
                if (item.FirmList.TryGetValue(item.FirmName, out f))
                {
                    firmLogo = f.FirmLogo;
                    ImageView firmImageView = view.FindViewById<ImageView>(Resource.Id.firmconnectionListImageView);
                    if (!string.IsNullOrEmpty(firmLogo))
                    {
                        Bitmap decodedImage = dUtils.Base64ToImage(firmLogo, 0, 0);
                        if (decodedImage != null)
                        {
                            firmImageView.SetImageBitmap(decodedImage);
                            firmImageView.PostInvalidate();
                        }
                        else
                        {
                            firmImageView.SetImageResource(Resource.Drawable.firmlogo);
                            firmImageView.PostInvalidate();
                        }
                    }
                    else
                    {
                        firmImageView.SetImageResource(Resource.Drawable.firmlogo);
                        firmImageView.PostInvalidate();
                    }
                }
              

            }
            else
            {
                view.FindViewById<ImageView>(Resource.Id.firmconnectionListImageView).SetImageResource(Resource.Drawable.firmlogo);
            }
        
      

            view.FindViewById<TextView>(Resource.Id.firmConnectionListDescriptionTextView).Text = item.Description;
            view.FindViewById<TextView>(Resource.Id.firmconnectionListFirmNameTextView).Text = item.FirmName;
            view.FindViewById<TextView>(Resource.Id.firmConnectionListURLTextView).Text = item.GetUrlString();
          
            View btn_FirmDelete = view.FindViewById<FrameLayout>(Resource.Id.firmconnectionListBtnDelete);
            // Because all rows share one handler, the row position is stored in Tag so the handler
            // can tell which item was tapped.
            btn_FirmDelete.Tag = position;
            // Removing before adding keeps a recycled view at one subscription; otherwise each
            // reuse would add another and a tap would fire the handler several times.
            btn_FirmDelete.Click -= onBtnDeleteClicked;
            btn_FirmDelete.Click += onBtnDeleteClicked;
            View btn_firmEdit = view.FindViewById<FrameLayout>(Resource.Id.firmconnectionListBtnEdit);
            btn_firmEdit.Tag = position;
            btn_firmEdit.Click -= onBtnEditClicked;
            btn_firmEdit.Click += onBtnEditClicked;
            return view;
        }

        public override int Count
        {
            // Reads the live list, so the count follows changes to the list passed in.
            get { return _items.Count; }
        }

        public override FirmConnectionItem this[int position]
        {
            get { return _items[position]; }
        }
    }
}
