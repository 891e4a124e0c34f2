/*
 * Binds a list of FirmConnectionItem to rows of a ListView-style view. Each row shows the firm
 * logo found in the item's FirmList, the description and firm name, and an unread count summed
 * from KaratCompactClient.Instance.NotificationsCount. Each row also has Edit, Delete and Kill
 * buttons wired to the three handlers passed to the constructor. Every button carries its row
 * position in Tag, so a shared handler can tell which row was tapped. An item's ID is simply its
 * position.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Android.OS;
using ZendaLia;
using System;
using System.Linq;

namespace ZendaLia.Droid
{

    public class FirmConnectionsAdapterLight : BaseAdapter<FirmConnectionItem>
    {
        /// <summary>
        /// This keeps the caller's list reference, so Count and the indexer reflect later changes
        /// to that list.
        /// </summary>
        private readonly IList<FirmConnectionItem> _items;
        private readonly Android.Content.Context _context;
        private DroidUtils dUtils;

        /// <summary>
        /// One handler per action is shared by every row. Rows differ only by the Tag set on the
        /// buttons.
        /// </summary>
        private EventHandler onBtnKillClicked;
        private EventHandler onBtnEditClicked;
        private EventHandler onBtnDelClicked;


        public FirmConnectionsAdapterLight(Android.Content.Context context, IList<FirmConnectionItem> items,
           EventHandler BtnKillClicked, EventHandler BtnEditClicked, EventHandler BtnDeleteClicked) :
            base()
        {
            _items = items;
            _context = context;
            this.onBtnKillClicked = BtnKillClicked;
            this.onBtnEditClicked = BtnEditClicked;
            this.onBtnDelClicked = BtnDeleteClicked;
            dUtils = new DroidUtils(context);
        }
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = _items[position];
            // A new row is inflated on every call, and convertView is not used.
            View view = LayoutInflater.FromContext(_context).Inflate(Resource.Layout.ConnectionListItem, parent, false);
            // The logo is set only when FirmList has an entry for FirmName. Otherwise the layout's
            // own image stays.
            if (item.FirmList != null && !string.IsNullOrEmpty(item.FirmName) && item.FirmList.Count > 0 && item.FirmList.ContainsKey(item.FirmName))
            {
                string firmLogo = "";
                FirmLicenceItem fli = null;
                if(item.FirmList.TryGetValue(item.FirmName, out fli))
                {
                    firmLogo = fli.FirmLogo;
                    var imgFirmLogo = view.FindViewById<ImageView>(Resource.Id.imgFirmLogo);

                    if (!string.IsNullOrEmpty(firmLogo))
                    {
                        // If the base64 logo fails to decode to a bitmap, or the logo string is
                        // empty, the cb_checked drawable is shown in its place.
                        var firmLogoBM = dUtils.Base64ToImage(firmLogo, 0, 0);
                        if (firmLogoBM != null)
                        {
                            imgFirmLogo.SetImageBitmap(firmLogoBM);
                            imgFirmLogo.PostInvalidate();
                        }
                        else
                        {
                            imgFirmLogo.SetImageResource(Resource.Drawable.cb_checked);
                            imgFirmLogo.PostInvalidate();
                        }
                    }
                    else
                    {
                        imgFirmLogo.SetImageResource(Resource.Drawable.cb_checked);
                        imgFirmLogo.PostInvalidate();
                    }
                }
                
                
            }
            view.FindViewById<TextView>(Resource.Id.lblDescription).Text = item.Description;
            view.FindViewById<TextView>(Resource.Id.lblFirmNameEdit).Text = item.FirmName;
            var imgUserStatus = view.FindViewById<ImageView>(Resource.Id.imgUserStatus);
            
            var messagesCount = view.FindViewById<TextView>(Resource.Id.messagesCount);
            // The trailing underscore keeps prefixes distinct. Index 2 with FirmID 1 gives "2_1_",
            // which matches "2_1_x" but not "2_15_x".
            string notifKey = $"{item.Index}_{item.FirmID}_";
            List<KeyValuePair<string, int>> firmNotifCount = new List<KeyValuePair<string, int>>();
            // The matching entries are copied with ToList while holding SyncRoot, so the sum below
            // runs on a snapshot rather than the shared collection.
            lock (KaratCompactClient.SyncRoot)
            {
                firmNotifCount = KaratCompactClient.Instance.NotificationsCount.Where(kvp => kvp.Key.StartsWith(notifKey)).ToList();
            }
            int totalMsgCount = 0;
            foreach (var x in firmNotifCount)
            {
                totalMsgCount += x.Value;
            }
            // With no unread messages the badge is set to Gone, so it takes no space in the row.
            if (totalMsgCount > 0)
            {
                
                messagesCount.Text = totalMsgCount.ToString();
                messagesCount.Visibility = ViewStates.Visible;
            }
            else
            {
                messagesCount.Visibility = ViewStates.Gone;
            }


            View btnEdit = view.FindViewById(Resource.Id.btnEdit);
            View btnEditText = view.FindViewById(Resource.Id.imgBtnEdit);
            // Both the button and its inner image get the position and the handler, so a tap on
            // either one reaches the same action.
            btnEditText.Tag= position;
            // Removing the handler before adding it keeps it from being attached twice to the same
            // view.
            btnEditText.Click -= onBtnEditClicked;
            btnEditText.Click += onBtnEditClicked;
            btnEdit.Tag = position;
            btnEdit.Click -= onBtnEditClicked;
            btnEdit.Click += onBtnEditClicked;
            View btnDel = view.FindViewById(Resource.Id.btnDel);
            View btnDelText = view.FindViewById(Resource.Id.imgBtnDel);
            btnDelText.Tag = position;
            btnDelText.Click -= onBtnDelClicked;
            btnDelText.Click += onBtnDelClicked;
            btnDel.Tag = position;
            btnDel.Click -= onBtnDelClicked;
            btnDel.Click += onBtnDelClicked;
            View btnKill = view.FindViewById(Resource.Id.btnKill);
            View btnKillText = view.FindViewById(Resource.Id.imgBtnKill);
            btnKillText.Tag = position;
            btnKillText.Click -= onBtnKillClicked;
            btnKillText.Click += onBtnKillClicked;
            btnKill.Tag = position;
            btnKill.Click -= onBtnKillClicked;
            btnKill.Click += onBtnKillClicked;
            if (item.IsConnected)
            {
                imgUserStatus.SetImageResource(Resource.Drawable.user_manage2);
                imgUserStatus.PostInvalidate();
                // Kill is offered only for connected items, and the status icon changes to match.
                btnKill.Visibility = ViewStates.Visible;
            }
            else
            {
                imgUserStatus.SetImageResource(Resource.Drawable.user_manage);
                imgUserStatus.PostInvalidate();
                btnKill.Visibility = ViewStates.Gone;
            }

            return view;
        }


        public override int Count => _items.Count;



        public override FirmConnectionItem this[int position] => _items[position];
    }
}
