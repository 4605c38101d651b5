/*
 * Owner-drawn WinForms friend list and its add-friend dialog. ContactList loads the cached
 * contacts for the owner and flattens them in Reload into rows: each group header, followed by its
 * contacts that match Filter unless the group is collapsed. OnPaint assigns each row's Bounds
 * while drawing, and the mouse handlers hit-test those Bounds, so hit-testing follows the last
 * paint. Resting the pointer on an avatar for 300 ms raises ProfileCardRequested, and leaving it
 * raises ProfileCardPointerLeft. FindForm looks up an id on a background task, then asks the
 * server to add it to the chosen group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace QQ2008RevivalClient
{
    internal sealed class ContactList : Control
    {
        public event Action<string> OpenContact;
        public event Action<string> DeleteContact;
        public event Action<UserInfo, Rectangle> ProfileCardRequested;
        public event Action ProfileCardPointerLeft;
        /// <summary>
        /// Fixed display order of groups. A contact whose Group is not one of these strings never
        /// gets a row.
        /// </summary>
        static readonly string[] Groups = new[]{"我的好友","朋友","家人","同学"};
        UserInfo owner;
        List<ContactInfo> contacts = new List<ContactInfo>();
        /// <summary>
        /// Rebuilt by Reload. Each row's Bounds stays default until the next OnPaint lays it out.
        /// </summary>
        List<Row> rows = new List<Row>();
        /// <summary>
        /// Groups listed here still show their header, but Reload skips their contacts.
        /// </summary>
        readonly HashSet<string> collapsedGroups = new HashSet<string>();
        readonly ContextMenuStrip contactMenu = new ContextMenuStrip();
        readonly Timer profileHoverTimer = new Timer();
        /// <summary>
        /// Contact row whose avatar is under the pointer. It is non-null while the hover timer is
        /// pending or a card may be showing.
        /// </summary>
        Row profileHoverRow;
        /// <summary>
        /// Set when the menu opens, so Delete acts on the right-clicked contact even if the
        /// selection changes later.
        /// </summary>
        string menuContactId;
        /// <summary>
        /// Setting this alone changes nothing on screen. Reload must run to rebuild rows.
        /// </summary>
        public string Filter = "";
        public ContactList(UserInfo user)
        {
            owner=user;
            DoubleBuffered=true;
            BackColor=Color.FromArgb(246,253,255);
            Font=new Font("宋体",9);
            SetStyle(ControlStyles.StandardClick|ControlStyles.StandardDoubleClick,true);
            ToolStripMenuItem deleteItem=new ToolStripMenuItem("删除好友");
            deleteItem.Click+=delegate { if(!string.IsNullOrEmpty(menuContactId) && DeleteContact!=null) DeleteContact(menuContactId); };
            contactMenu.Items.Add(deleteItem);
            profileHoverTimer.Interval=300;
            // The timer fires once per hover because it stops itself. It rechecks the live cursor
            // position in case the pointer left the avatar without a move event on this control.
            profileHoverTimer.Tick+=delegate
            {
                profileHoverTimer.Stop();
                if(profileHoverRow==null||profileHoverRow.IsGroup) return;
                Rectangle avatarBounds=GetAvatarBounds(profileHoverRow);
                Point clientPoint=PointToClient(Cursor.Position);
                if(!avatarBounds.Contains(clientPoint)) return;
                // The avatar rectangle is converted to screen coordinates so the card can be
                // placed outside this control.
                if(ProfileCardRequested!=null) ProfileCardRequested(profileHoverRow.Contact.User,RectangleToScreen(avatarBounds));
            };
            contacts=ContactCache.Load(owner.Id);
            Reload();
        }
        /// <summary>
        /// Cancels any hover first, because the hovered Row object is about to be dropped from
        /// rows.
        /// </summary>
        public void Reload()
        {
            CancelProfileHover();
            rows.Clear();
            foreach(string group in Groups)
            {
                rows.Add(new Row{IsGroup=true,GroupName=group});
                if(!collapsedGroups.Contains(group))
                {
                    foreach(var contact in contacts.Where(c=>c.Group==group))
                        if(Filter.Length==0||contact.User.Nickname.IndexOf(Filter,StringComparison.OrdinalIgnoreCase)>=0||contact.User.Id.IndexOf(Filter)>=0)
                            rows.Add(new Row{IsGroup=false,GroupName=group,Contact=contact});
                }
            }
            // Only requests a repaint. The new rows have no Bounds until OnPaint runs.
            Invalidate();
        }
        public void ReplaceContacts(List<ContactInfo> value)
        {
            // A null list is treated as an empty contact list.
            contacts=value??new List<ContactInfo>();
            Reload();
        }
        public List<ContactInfo> Snapshot()
        {
            // Returns a new list, but it holds the same ContactInfo objects.
            return contacts.ToList();
        }
        public UserInfo FindUser(string id)
        {
            var contact=contacts.FirstOrDefault(c=>c.User!=null&&c.User.Id==id);
            return contact==null?null:contact.User;
        }
        /// <summary>
        /// Layout and drawing happen in one pass: y starts at 2, headers take 25 px and contacts 28
        /// px. For example, the first header is at y=2, its first contact at 27 and the next at 55.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using(SolidBrush bg=new SolidBrush(BackColor)) e.Graphics.FillRectangle(bg,ClientRectangle);
            int y=2;
            foreach(Row r in rows)
            {
                if(r.IsGroup)
                {
                    // Counts every contact in the group, ignoring Filter and collapse. The text
                    // reads e.g. "朋友 (3/0)".
                    int count=contacts.Count(c=>c.Group==r.GroupName);
                    r.Bounds=new Rectangle(0,y,Width,25);
                    using(SolidBrush sb=new SolidBrush(Color.FromArgb(232,249,255)))
                        e.Graphics.FillRectangle(sb,r.Bounds);
                    using(Pen p=new Pen(Color.FromArgb(162,214,232)))
                        e.Graphics.DrawLine(p,0,y+24,Width,y+24);
                    DrawGroupArrow(e.Graphics,7,y+5,collapsedGroups.Contains(r.GroupName));
                    TextRenderer.DrawText(e.Graphics,r.GroupName+" ("+count+"/0)",Font,new Rectangle(32,y+4,Width-35,18),Color.FromArgb(29,73,94),TextFormatFlags.VerticalCenter);
                    y+=25;
                }
                else
                {
                    r.Bounds=new Rectangle(0,y,Width,28);
                    // Selection is compared by id, so it survives Reload and ReplaceContacts.
                    if(r.Contact.User.Id==selectedContactId)
                    {
                        using(SolidBrush sel=new SolidBrush(Color.FromArgb(218,245,255))) e.Graphics.FillRectangle(sel,r.Bounds);
                        using(Pen border=new Pen(Color.FromArgb(80,170,215))) e.Graphics.DrawRectangle(border,0,y,Width-1,27);
                    }
                    // Same 20x20 rectangle at (9, y+4) that GetAvatarBounds returns, so hover
                    // detection matches the drawn avatar.
                    using(Image img=Assets.Img(r.Contact.User.Avatar)) e.Graphics.DrawImage(img,9,y+4,20,20);
                    TextRenderer.DrawText(e.Graphics,r.Contact.User.Nickname,Font,new Rectangle(36,y+5,Width-40,18),Color.Black,TextFormatFlags.EndEllipsis);
                    y+=28;
                }
            }
        }
        /// <summary>
        /// Any failure loading the arrow image is swallowed, and the header then paints without an
        /// arrow.
        /// </summary>
        void DrawGroupArrow(Graphics g,int x,int y,bool collapsed)
        {
            string path=collapsed?"main_skin/group_close.png":"main_skin/group_open.png";
            try
            {
                using(Image arrow=Assets.Img(path))
                    g.DrawImage(arrow,new Rectangle(x,y,16,16));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Draws a 14x12 green ellipse with a white two-stroke check mark inside it.
        /// </summary>
        void DrawGreenBubble(Graphics g,int x,int y)
        {
            using(SolidBrush b=new SolidBrush(Color.FromArgb(62,190,72))) g.FillEllipse(b,x,y,14,12);
            using(Pen p=new Pen(Color.White,2))
            {
                g.DrawLine(p,x+3,y+6,x+6,y+9); g.DrawLine(p,x+6,y+9,x+11,y+3);
            }
        }
        /// <summary>
        /// Restarts the timer only when the hovered avatar changes, so small moves within one
        /// avatar do not reset the 300 ms delay.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Row hover=null;
            foreach(Row item in rows)
                if(!item.IsGroup && GetAvatarBounds(item).Contains(e.Location))
                {
                    hover=item;
                    break;
                }
            if(hover!=profileHoverRow)
            {
                bool hadCard=profileHoverRow!=null;
                profileHoverTimer.Stop();
                profileHoverRow=hover;
                if(profileHoverRow!=null) profileHoverTimer.Start();
                else if(hadCard && ProfileCardPointerLeft!=null) ProfileCardPointerLeft();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            CancelProfileHover();
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// Depends on Bounds.Y from the last paint. An unpainted row reports Y=0.
        /// </summary>
        Rectangle GetAvatarBounds(Row row)
        {
            return new Rectangle(9,row.Bounds.Y+4,20,20);
        }
        void CancelProfileHover()
        {
            bool hadCard=profileHoverRow!=null;
            profileHoverTimer.Stop();
            profileHoverRow=null;
            if(hadCard && ProfileCardPointerLeft!=null) ProfileCardPointerLeft();
        }
        /// <summary>
        /// Clicking a header with any button is consumed, and only a left click toggles it. Left on
        /// a contact selects it, and right selects it and opens the menu. Other buttons fall
        /// through to base.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            foreach(Row r in rows) if(r.Bounds.Contains(e.Location))
            {
                if(r.IsGroup)
                {
                    if(e.Button==MouseButtons.Left) ToggleGroup(r.GroupName);
                    return;
                }
                if(e.Button==MouseButtons.Left)
                {
                    selectedContactId=r.Contact.User.Id;
                    Invalidate();
                    return;
                }
                if(e.Button==MouseButtons.Right)
                {
                    selectedContactId=r.Contact.User.Id;
                    Invalidate();
                    ShowContactMenu(r,e.Location);
                    return;
                }
            }
            base.OnMouseDown(e);
        }
        string selectedContactId;
        /// <summary>
        /// Acts only when OpenContact has subscribers. Otherwise the selection is left unchanged
        /// and the base handler runs.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if(e.Button==MouseButtons.Left)
                foreach(Row r in rows) if(!r.IsGroup && r.Bounds.Contains(e.Location) && OpenContact!=null)
                {
                    selectedContactId=r.Contact.User.Id;
                    OpenContact(r.Contact.User.Id);
                    return;
                }
            base.OnMouseDoubleClick(e);
        }
        /// <summary>
        /// Adds the group if absent and removes it if present, then rebuilds rows.
        /// </summary>
        void ToggleGroup(string groupName)
        {
            if(collapsedGroups.Contains(groupName)) collapsedGroups.Remove(groupName);
            else collapsedGroups.Add(groupName);
            Reload();
        }
        void ShowContactMenu(Row row,Point location)
        {
            menuContactId=row.Contact.User.Id;
            // Resets the single item's caption on each open.
            contactMenu.Items[0].Text="删除好友";
            contactMenu.Show(this,location);
        }
        /// <summary>
        /// Releases the timer and menu this control owns. Stopping the timer first keeps a late
        /// Tick from running during disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                profileHoverTimer.Stop();
                profileHoverTimer.Dispose();
                contactMenu.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Bounds is written by OnPaint and read by all hit-testing.
        /// </summary>
        sealed class Row {public bool IsGroup; public string GroupName; public ContactInfo Contact; public Rectangle Bounds;}
    }
    internal sealed class FindForm : ClassicForm
    {
        UserInfo owner; TextBox idBox; ComboBox groupBox;
        public FindForm(UserInfo user):base("查找/添加好友",new Size(300,180))
        {
            owner=user;
            AddLabel("QQ号码：",22,50);
            idBox=new TextBox{Location=new Point(88,47),Size=new Size(165,21)};this.Controls.Add(idBox);
            AddLabel("分组：",22,84);
            groupBox=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};groupBox.Items.AddRange(new object[]{"我的好友","朋友","家人","同学"});groupBox.SelectedIndex=0;groupBox.Location=new Point(88,80);groupBox.Size=new Size(165,21);this.Controls.Add(groupBox);
            QButton add=new QButton{Text="添加",Location=new Point(112,132),Size=new Size(70,24)};add.Click+=delegate{Add();};this.Controls.Add(add);
            QButton cancel=new QButton{Blue=true,Text="取消",Location=new Point(190,132),Size=new Size(70,24)};cancel.Click+=delegate{DialogResult=DialogResult.Cancel;};this.Controls.Add(cancel);
        }
        void AddLabel(string text,int x,int y){this.Controls.Add(new Label{Text=text,BackColor=Color.Transparent,Location=new Point(x,y),Size=new Size(62,18)});}
        /// <summary>
        /// Both server calls run off the UI thread, and each await resumes on the UI thread before
        /// showing messages. Entering the owner's own id is rejected with the same "not found"
        /// message, but only after the lookup.
        /// </summary>
        async void Add()
        {
            string id=idBox.Text.Trim();
            var user=await Task.Run(()=>ServerApi.GetUser(id));
            if(user==null||id==owner.Id){MessageBox.Show("没有找到这个账号。","QQ2008复刻版");return;}
            // DropDownList style makes Text the selected group name.
            string group=groupBox.Text;
            var added=await Task.Run(()=>ServerApi.AddContact(owner.Id,id,group));
            // LastError is read right after the failed call, before any other ServerApi request.
            if(!added){MessageBox.Show("添加失败："+ServerApi.LastError,"QQ2008复刻版");return;}
            MessageBox.Show(this,"好友申请已发送。","QQ2008复刻版",MessageBoxButtons.OK,MessageBoxIcon.Information);DialogResult=DialogResult.OK;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Fills the area 4 px in from each side and 24 px from the top with a vertical
            // gradient, painted over whatever the base form drew.
            using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(4,24,Width-8,Height-28),Color.FromArgb(243,253,255),Color.FromArgb(207,239,250),LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(b,4,24,Width-8,Height-28);
        }
    }
}
