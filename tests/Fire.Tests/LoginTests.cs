/*
 * Drives RequestForm on its own UI thread while playing the device's part over HTTPS, to check how
 * the form reacts to each outcome of a login request. The outcomes are approval, denial, expiry,
 * an event stream that ends early, and no server at all. Window runs the form's message loop and
 * reads its labels on that thread, polling until a condition holds or 30 seconds pass. Device
 * finds the request id behind the code the form shows and approves or denies it.
 * EndingStreamServer answers on a local port with streams that end after one event. The tests
 * observe the form only through its labels, its picture box and the Approved event.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FireNative;
using Xunit;

/// <summary>
/// Logging in through RequestForm, created as Program.Main creates it, against the server stand-in that
/// test.sh starts with a request lifetime of 10 seconds.
/// </summary>
public class LoginTests
{
    const string Origin = "https://service.example";

    [Fact]
    public void ApprovalOnTheDeviceFiresApprovedWithTheFormsApiAndTheRequestId()
    {
        var form = new RequestForm(Origin);
        FireApi approvedApi = null; string approvedId = null;
        form.Approved += (api, id) => { approvedApi = api; approvedId = id; };
        using (new Window(form))
        {
            // The code appears once the form has created its request. By then the picture box must
            // already hold an image.
            string code = Window.WaitFor(() => Window.Code(form));
            Assert.NotNull(Window.Read(form, () => Window.Find<PictureBox>(form).Single().Image));
            // Pending maps the shown code to its request id through the device page. The GET on
            // the request's own page makes the form show the text for a request being checked,
            // which is awaited before approving.
            string id = Device.Pending(code);
            Device.Call("GET", "/device/" + id);
            Window.WaitFor(() => Window.Shows(form, "Запрос проверяется"));
            Device.Call("POST", "/device/" + id + "/approve");
            // Approved fires on the form's thread, so the test polls until approvedId is set. The
            // event must pass the very FireApi instance held in the form's private api field, read
            // here through reflection.
            Window.WaitFor(() => approvedId);
            Assert.Equal(id, approvedId);
            Assert.Same(typeof(RequestForm).GetField("api", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form), approvedApi);
            Assert.True(Window.Shows(form, "Доступ подтверждён"));
        }
    }

    [Fact]
    public void ADeniedRequestIsReportedAndNotReplaced()
    {
        var form = new RequestForm(Origin);
        using (new Window(form))
        {
            string code = Window.WaitFor(() => Window.Code(form));
            Device.Call("POST", "/device/" + Device.Pending(code) + "/deny");
            Window.WaitFor(() => Window.Shows(form, "Запрос отклонён. Закрой приложение."));
            // The sleep gives the form time in which it could have replaced the denied request.
            // The code must still be the same afterwards.
            Thread.Sleep(6000);
            Assert.Equal(code, Window.Code(form));
        }
    }

    [Fact]
    public void AnExpiredRequestIsReplacedByANewOne()
    {
        var form = new RequestForm(Origin);
        using (new Window(form))
        {
            string code = Window.WaitFor(() => Window.Code(form));
            string id = Device.Pending(code);
            // With no device action the request runs past its lifetime, so the form shows the
            // expiry text and then a different code. That code must map to a new id of 32
            // lowercase hex digits.
            Window.WaitFor(() => Window.Shows(form, "Срок запроса истёк. Создаём новый…"));
            string next = Window.WaitFor(() => Window.Code(form) != code ? Window.Code(form) : null);
            string nextId = Device.Pending(next);
            Assert.Matches("^[a-f0-9]{32}$", nextId);
            Assert.NotEqual(id, nextId);
            // Ends the new request's event stream, which would hold one of the two connections
            // that this process may open to the host.
            Device.Call("POST", "/device/" + nextId + "/deny");
        }
    }

    [Fact]
    public void AnEventStreamThatEndsBeforeAFinalStatusIsFollowedByANewRequest()
    {
        using (var server = new EndingStreamServer())
        {
            var form = new RequestForm("https://service.example:" + server.Port);
            using (new Window(form))
            {
                // The server answers each creation with a new code but ends the event stream after
                // "viewed", so the form shows the no-connection text and creates another request.
                // A Requests value of at least 2 means that second creation arrived.
                Window.WaitFor(() => Window.Shows(form, "Нет связи. Повторяем запрос…"));
                Window.WaitFor(() => server.Requests >= 2);
            }
        }
    }

    [Fact]
    public void WithoutTheServerTheFormSaysSoAndRetries()
    {
        // Nothing listens on port 1, so the connection fails and the form must show the retrying
        // text.
        var form = new RequestForm("https://localhost:1");
        using (new Window(form))
            Window.WaitFor(() => Window.Shows(form, "Нет связи. Повторяем запрос…"));
    }
}

/// <summary>
/// Runs a form's message loop on its own STA thread, as Application.Run does in Program.Main,
/// and reads its controls on that thread.
/// </summary>
sealed class Window : IDisposable
{
    /// <summary>
    /// The form whose loop this instance runs; Dispose closes it.
    /// </summary>
    readonly Form form;
    public Window(Form form)
    {
        this.form = form;
        // WinForms needs an STA thread for the loop. IsBackground keeps a form that is never
        // closed from holding the test process open.
        var thread = new Thread(() => Application.Run(form)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    /// <summary>
    /// Closing goes through Read so it runs on the form's thread, which ends Application.Run and
    /// with it the thread.
    /// </summary>
    public void Dispose() { Read(form, () => { form.Close(); return true; }); }

    /// <summary>
    /// Waits until the control has a handle, because Invoke needs one, then runs read on the
    /// control's thread and returns its result.
    /// </summary>
    public static T Read<T>(Control control, Func<T> read)
    {
        WaitFor(() => control.IsHandleCreated);
        return (T)control.Invoke(read);
    }
    public static System.Collections.Generic.IEnumerable<T> Find<T>(Control control) where T : Control
    {
        // Walks the control tree depth first, yielding a control's descendants before the control
        // itself, and keeps those of type T. The starting control is never included.
        return control.Controls.Cast<Control>().SelectMany(c => Find<T>(c).Concat(c is T ? new[] { (T)c } : new T[0]));
    }
    public static bool Shows(Form form, string text) { return Read(form, () => Find<Label>(form).Any(l => l.Text == text)); }
    public static string Code(Form form)
    {
        // Returns the text after the five-character prefix of the first matching label, or null
        // when none shows yet, which WaitFor treats as not there.
        return Read(form, () => Find<Label>(form).Select(l => l.Text).FirstOrDefault(t => t.StartsWith("КОД  ")))?.Substring(5);
    }

    /// <summary>
    /// Maps a true condition to "" and a false one to null so it can reuse the polling loop below.
    /// </summary>
    public static void WaitFor(Func<bool> condition) { WaitFor(() => condition() ? "" : null); }
    public static T WaitFor<T>(Func<T> value) where T : class
    {
        // Calls value every 100 ms until it returns non-null and throws TimeoutException after 30
        // seconds. An exception from value passes straight through.
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(100))
        {
            T result = value();
            if (result != null) return result;
        }
        throw new TimeoutException("Not there in 30 seconds");
    }
}

/// <summary>
/// Answers as service.example on a port of its own, with the stand-in's certificate: a request
/// gets a new id, and its event stream sends "viewed" and then ends.
/// </summary>
sealed class EndingStreamServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Port reads back once the listener has
    /// started.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate;
    /// <summary>
    /// Counts POST requests; the serving thread increments it with Interlocked while the test polls
    /// it.
    /// </summary>
    public int Requests;
    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public EndingStreamServer()
    {
        // The certificate and key files sit five levels above the build output. The openssl tool
        // packs them into a temporary PKCS#12 file that is needed only until X509Certificate2 has
        // loaded it.
        string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/FireServer/bin"));
        string pfx = Path.GetTempFileName();
        using (Process openssl = Process.Start(new ProcessStartInfo("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out \"" + pfx + "\"") { WorkingDirectory = folder, UseShellExecute = false }))
            openssl.WaitForExit();
        certificate = new X509Certificate2(pfx, "x");
        File.Delete(pfx);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        // Ends when Dispose stops the listener; a connection that fails ends it too.
        try { ServeEach(); } catch (Exception) { }
    }

    void ServeEach()
    {
        // A 1×1 PNG is encoded once as a data URI and sent as the image of every created request.
        using (var image = new Bitmap(1, 1))
        using (var png = new MemoryStream())
        {
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            string qr = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            for (;;)
                using (TcpClient client = listener.AcceptTcpClient())
                using (var tls = new SslStream(client.GetStream()))
                {
                    // For each connection, the server completes the TLS handshake, then reads the
                    // request line and the headers up to the blank line. It takes Content-Length,
                    // or 0 when the header is absent, so the body is consumed before the answer is
                    // written.
                    tls.AuthenticateAsServer(certificate);
                    var reader = new StreamReader(tls);
                    string line = reader.ReadLine(), header;
                    int length = 0;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15));
                    reader.ReadBlock(new char[length], 0, length);
                    // A POST gets a new 32-hex-digit id and the code "ABC" followed by the running
                    // count. Any other request gets a single "viewed" event, after which
                    // Connection: close and the ending using blocks close the stream with no final
                    // status.
                    string body = line.StartsWith("POST")
                        ? "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"code\":\"ABC" + Interlocked.Increment(ref Requests) + "\",\"qr\":\"" + qr + "\"}"
                        : "data: {\"status\":\"viewed\"}\n\n";
                    byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n" + body);
                    tls.Write(answer, 0, answer.Length);
                }
        }
    }

    /// <summary>
    /// Stopping the listener makes AcceptTcpClient throw, and Serve catches that, which ends the
    /// serving thread.
    /// </summary>
    public void Dispose() { listener.Stop(); }
}

/// <summary>
/// The trusted device's side of the stand-in.
/// </summary>
static class Device
{
    public static string Call(string method, string path)
    {
        // GET downloads the page. Any other method posts an empty body. Both return the response
        // text.
        using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            return method == "GET" ? client.DownloadString("https://service.example" + path) : client.UploadString("https://service.example" + path, "");
    }
    public static string Pending(string code)
    {
        // Looks on the device page for a link to an id of 32 lowercase hex digits whose text is
        // the code. Returns "" when there is no such link.
        return Regex.Match(Call("GET", "/device"), "/device/([a-f0-9]{32})\">" + code + "<").Groups[1].Value;
    }
}
