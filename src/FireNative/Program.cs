/*
 * Runs a Windows client that either performs one of two command-line maintenance actions through
 * SessionController or shows a borderless login window. The window asks an HTTPS server for a
 * request ID and a PNG QR code, displays them, then reads a server-sent event stream for status
 * changes. Approval raises Approved, which Main uses to open a SessionWindow. A generation
 * counter, shared by the UI thread and pool threads, lets results from superseded attempts be
 * ignored, and failed or expired attempts are retried after five seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Management;
using System.ServiceProcess;

namespace FireNative
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 on success or after the UI loop ends, 1 when a maintenance action throws,
        /// and 2 for any other argument list.
        /// </summary>
        [STAThread] static int Main(string[] args)
        {
            // This sets the process-wide protocol, so it must run before any request is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if(args.Length == 2 && args[0] == "--cleanup")
            {
                try { SessionController.CleanupExpired(args[1]); return 0; }
                catch { return 1; }
            }
            if(args.Length == 4 && args[0] == "--remove-exe")
            {
                // A non-numeric second argument makes int.Parse throw, which reaches the same
                // warning box as a failed removal.
                try { SessionController.RemoveExecutable(int.Parse(args[1]), args[2], args[3]); return 0; }
                catch(Exception ex) { MessageBox.Show("Не удалось удалить FIRE: " + ex.Message, "FIRE", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
            }
            if(args.Length != 0) return 2;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var login = new RequestForm("https://service.example");
            // The login form is hidden rather than closed, because closing the form passed to
            // Application.Run ends the message loop. It is closed only when the session window
            // closes, which ends the program.
            login.Approved += (fireApi, id) => { login.Hide(); var s=new SessionWindow(fireApi,id); s.FormClosed += (x,y)=>login.Close(); s.Show(); };
            Application.Run(login); return 0;
        }
    }
    public sealed class FireApi
    {
        /// <summary>
        /// One cookie container serves every request from this instance, so cookies set during Post
        /// also go with the later Watch stream.
        /// </summary>
        private readonly Uri origin; private readonly CookieContainer cookies = new CookieContainer();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public FireApi(string originUrl)
        {
            origin = new Uri(originUrl, UriKind.Absolute);
            if(origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0) throw new ArgumentException("Expected an HTTPS origin", "originUrl");
        }
        private HttpWebRequest Request(string path, string method)
        {
            // Every route must start with "/fire/", and it is resolved against the fixed origin.
            if(!path.StartsWith("/fire/", StringComparison.Ordinal)) throw new ArgumentException("Invalid route");
            var req=(HttpWebRequest)WebRequest.Create(new Uri(origin,path)); req.Method=method; req.CookieContainer=cookies; req.Timeout=15000;
            // Redirects are not followed. ReadWriteTimeout limits each read of the response, so an
            // event stream that stays silent for 45 s throws, and the caller treats that as a lost
            // connection.
            req.ReadWriteTimeout=45000; req.AllowAutoRedirect=false; req.Headers["Origin"]=origin.GetLeftPart(UriPartial.Authority);
            req.UserAgent="FIRE Windows Client"; return req;
        }
        public System.Collections.Generic.Dictionary<string,object> Post(string path, System.Collections.Generic.Dictionary<string,object> value)
        {
            // A null value is sent as an empty JSON object "{}".
            var req=Request(path,"POST"); byte[] body=System.Text.Encoding.UTF8.GetBytes(json.Serialize(value ?? new System.Collections.Generic.Dictionary<string,object>()));
            req.ContentType="application/json"; req.ContentLength=body.Length; using(Stream s=req.GetRequestStream()) s.Write(body,0,body.Length);
            // An empty response body yields an empty dictionary instead of a deserialization call.
            using(var res=(HttpWebResponse)req.GetResponse()) using(var reader=new StreamReader(res.GetResponseStream(),System.Text.Encoding.UTF8))
            { string text=reader.ReadToEnd(); return text.Length==0?new System.Collections.Generic.Dictionary<string,object>():json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(text); }
        }
        public void Watch(string id, Action<System.Collections.Generic.Dictionary<string,object>> callback)
        {
            // This blocks the calling thread until the stream ends or fails. Only lines starting
            // with "data: " are parsed, each as one JSON object, and the callback runs
            // synchronously on this thread.
            ValidateId(id); var req=Request("/fire/events/"+id,"GET"); req.Accept="text/event-stream";
            using(var res=(HttpWebResponse)req.GetResponse()) using(var reader=new StreamReader(res.GetResponseStream(),System.Text.Encoding.UTF8))
            { string line; while((line=reader.ReadLine())!=null) if(line.StartsWith("data: ",StringComparison.Ordinal)) callback(json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(line.Substring(6))); }
        }
        /// <summary>
        /// The ID must be exactly 32 lowercase hex characters, so it can be appended to the event
        /// route as is.
        /// </summary>
        public static void ValidateId(string id){ if(id==null || !Regex.IsMatch(id,"^[a-f0-9]{32}$")) throw new ArgumentException("Invalid session ID"); }
    }
    internal static class Theme
    {
        public static readonly Color Background=Color.FromArgb(13,16,23), Surface=Color.FromArgb(22,28,39), Border=Color.FromArgb(45,55,72), Text=Color.FromArgb(239,243,249), Muted=Color.FromArgb(153,167,187), Accent=Color.FromArgb(247,184,82);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle,int message,int wParam,int lParam);

        /// <summary>
        /// Apply replaces the native frame with a 48-pixel top bar holding the title, a minimize
        /// button and a close button.
        /// </summary>
        public static void Apply(Form form, string title)
        {
            form.FormBorderStyle=FormBorderStyle.None; form.BackColor=Background; form.ForeColor=Text; form.Font=new Font("Segoe UI",9.0f);
            form.StartPosition=FormStartPosition.CenterScreen; form.Padding=new Padding(1);
            // Padding of 1 keeps docked children off the one-pixel border drawn at the client
            // edge.
            form.Paint += (s,e)=>{ using(Pen p=new Pen(Border)) e.Graphics.DrawRectangle(p,0,0,form.ClientSize.Width-1,form.ClientSize.Height-1); };
            var top=new Panel{BackColor=Background,Dock=DockStyle.Top,Height=48};
            var label=new Label{Text=title,ForeColor=Text,Font=new Font("Segoe UI",10f,FontStyle.Bold),AutoSize=true,Location=new Point(22,14)};
            var close=new Button{Text="×",Width=45,Height=42,Dock=DockStyle.Right,TabStop=true,AccessibleName="Закрыть"}; StyleButton(close,false); close.Font=new Font("Segoe UI",17f);
            close.Click+=(s,e)=>form.Close();
            var min=new Button{Text="−",Width=42,Height=42,Dock=DockStyle.Right,TabStop=true,AccessibleName="Свернуть"}; StyleButton(min,false); min.Font=new Font("Segoe UI",14f);
            min.Click+=(s,e)=>form.WindowState=FormWindowState.Minimized;
            // The panel and the label both need this handler because the label covers part of the
            // bar. A left press releases mouse capture and sends a message to the form's own
            // handle.
            MouseEventHandler drag=(s,e)=>{ if(e.Button==MouseButtons.Left){ ReleaseCapture(); SendMessage(form.Handle,0xA1,0x2,0); } };
            top.MouseDown+=drag; label.MouseDown+=drag; top.Controls.Add(min); top.Controls.Add(close); top.Controls.Add(label); form.Controls.Add(top); top.BringToFront();
        }
        public static void StyleButton(Button button, bool primary)
        {
            // Primary buttons get the accent fill, dark text and no border. Others get a surface
            // fill with a one-pixel border.
            button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderSize=primary?0:1; button.FlatAppearance.BorderColor=Border;
            button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(255,201,111):Color.FromArgb(39,47,62);
            button.BackColor=primary?Accent:Surface; button.ForeColor=primary?Background:Text;
            button.Font=new Font("Segoe UI",9f,FontStyle.Bold); button.Cursor=Cursors.Hand; button.UseVisualStyleBackColor=false;
        }
    }
    public sealed class RequestForm : Form
    {
        /// <summary>
        /// generation goes up for each new attempt and on approval, denial and disposal. Background
        /// callbacks compare the value they captured with it to tell whether they are still
        /// current.
        /// </summary>
        private readonly FireApi api; private readonly PictureBox qr=new PictureBox(); private readonly Label status=new Label(), code=new Label(); private int generation;
        public event Action<FireApi,string> Approved;
        public RequestForm(string origin)
        {
            api=new FireApi(origin); Text="FIRE — временный доступ"; ClientSize=new Size(460,520);
            Theme.Apply(this,"FIRE  /  ВРЕМЕННЫЙ ДОСТУП");
            var title=new Label{Text="Подтверждение входа",ForeColor=Theme.Text,Font=new Font("Segoe UI",17f,FontStyle.Bold),AutoSize=false,TextAlign=ContentAlignment.MiddleCenter};
            title.SetBounds(25,72,410,42);
            var help=new Label{Text="Открой камеру на доверенном устройстве\nи отсканируй код",ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleCenter};
            help.SetBounds(30,120,400,45);
            var frame=new Panel{BackColor=Color.White}; frame.SetBounds(110,185,240,240); qr.SetBounds(5,5,230,230); qr.SizeMode=PictureBoxSizeMode.Zoom; qr.BackColor=Color.White; frame.Controls.Add(qr);
            code.SetBounds(25,438,410,24); code.TextAlign=ContentAlignment.MiddleCenter; code.ForeColor=Theme.Muted; code.Font=new Font("Consolas",11f,FontStyle.Bold);
            status.SetBounds(25,472,410,28); status.TextAlign=ContentAlignment.MiddleCenter; status.ForeColor=Theme.Accent; status.Text="Подготовка запроса…";
            Controls.AddRange(new Control[]{title,help,frame,code,status});
            // Starting on Shown ensures the handle exists, which OnUi needs before BeginInvoke can
            // run.
            Shown += (s,e)=>StartRequest();
        }
        /// <summary>
        /// Callbacks are dropped once the form is disposed or has no handle. An
        /// InvalidOperationException from a handle destroyed between the check and BeginInvoke is
        /// swallowed.
        /// </summary>
        private void OnUi(Action action) { try { if(!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch(InvalidOperationException) {} }
        /// <summary>
        /// Example: attempt 3 fails and calls Retry(3). If anything has moved generation to 4
        /// within the 5 s wait, nothing restarts.
        /// </summary>
        private void Retry(int current) { ThreadPool.QueueUserWorkItem(_=> { Thread.Sleep(5000); OnUi(()=>{if(current==generation && !IsDisposed)StartRequest();}); }); }
        private void StartRequest()
        {
            // Interlocked.Increment returns the new value, so the first attempt captures 1.
            int current=Interlocked.Increment(ref generation); status.Text="Подготовка запроса…";
            ThreadPool.QueueUserWorkItem(_=>
            {
                try {
                    // A missing "id" key or an invalid ID throws into the catch below and leads to
                    // a retry.
                    var request=api.Post("/fire/request",null); string id=Convert.ToString(request["id"]); FireApi.ValidateId(id);
                    string data=Convert.ToString(request["qr"]); if(!data.StartsWith("data:image/png;base64,",StringComparison.Ordinal)) throw new InvalidDataException("Invalid QR image");
                    // The decoded PNG is capped at 1 MiB (1048576 bytes).
                    byte[] image=Convert.FromBase64String(data.Substring("data:image/png;base64,".Length)); if(image.Length>1048576) throw new InvalidDataException("QR image too large");
                    // The image is copied into a new Bitmap so the MemoryStream can be disposed,
                    // since an image from Image.FromStream needs its stream kept open.
                    Bitmap qrImage; using(MemoryStream ms=new MemoryStream(image)) using(Image src=Image.FromStream(ms)) qrImage=new Bitmap(src);
                    // A stale attempt disposes its bitmap. Otherwise the old image is disposed
                    // only after the new one is in place.
                    OnUi(()=>{ if(current!=generation){ qrImage.Dispose(); return; } var previous=qr.Image; qr.Image=qrImage; if(previous!=null)previous.Dispose(); code.Text="КОД  "+Convert.ToString(request["code"]); status.Text="Запрос ожидает подтверждения"; });
                    // final is written by the Watch callback on this same worker thread, so it can
                    // be read here after Watch returns.
                    bool final=false;
                    api.Watch(id,req=>{ string state=Convert.ToString(req["status"]); final=state=="approved"||state=="denied"||state=="expired"||state=="revoked"; OnUi(()=>{
                        if(current!=generation) return;
                        // Approval moves generation first, so later events, pending retries and
                        // the catch handler become no-ops. Handlers receive the same FireApi, with
                        // its cookies.
                        if(state=="viewed")status.Text="Запрос проверяется"; if(state=="approved"){Interlocked.Increment(ref generation);status.Text="Доступ подтверждён"; var e=Approved;if(e!=null)e(api,id);}
                        // Expired or revoked requests are replaced after the retry delay. A denied
                        // request bumps the generation too, so nothing retries it.
                        if(state=="expired"||state=="revoked"){status.Text="Срок запроса истёк. Создаём новый…";Retry(current);} if(state=="denied"){Interlocked.Increment(ref generation);status.Text="Запрос отклонён. Закрой приложение.";}
                    }); });
                    // A stream that ends before a final status is retried like a lost connection.
                    if(!final) throw new EndOfStreamException("Event stream ended");
                } catch(Exception) { OnUi(()=>{ if(current==generation){status.Text="Нет связи. Повторяем запрос…"; Retry(current);} }); }
            });
        }
        /// <summary>
        /// Moving generation here makes every pending callback and retry skip its work after
        /// disposal. The QR image is disposed because the form owns it.
        /// </summary>
        protected override void Dispose(bool disposing) { Interlocked.Increment(ref generation); if(disposing) { if(qr.Image!=null)qr.Image.Dispose(); } base.Dispose(disposing); }
    }
}
