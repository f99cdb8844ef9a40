/*
 * Runs the service as a separate mono process on a free loopback port, shared by all tests in the
 * class through an xUnit class fixture. Each test sends real HTTP requests and compares the
 * answers. Most of those answers have the form command|session|body, with the session built from
 * the caller's IP, Host and Referer plus any query. Some tests drive the service through files the
 * server sees: servicioweb.ini, the logs folder and the Temporal folder. Others build
 * ResponseParams, the multipart parsers or an uninitialized ServicioWeb directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ServicioWeb.Tests
{
    // Starts the built ServicioWeb.exe, with the stand-ins beside it, as the README's start does.
    public class Servidor : IDisposable {
        public static readonly String Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// GetDirectoryName on a path that ends in '/' returns that same folder, so the slash is
        /// trimmed first. For example, "/x/bin/" becomes "/x/bin", then "/x", then "/x/Temporal".
        /// </summary>
        public static readonly String Temporal = Path.GetDirectoryName(Dir.TrimEnd('/')) + "/Temporal";
        public readonly String Base;
        private readonly Process proceso;

        public Servidor() {
            // Port 0 makes the OS pick a free port. The listener is stopped again so the server
            // process can bind that same port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Base = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            // The base URL is passed as the server's argument. The working directory is Dir, the
            // same folder where tests write servicioweb.ini and look for logs.
            proceso = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "ServicioWeb.exe") + "\" " + Base) {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Dir });
            // This blocks until the server prints its first line, and requires that line to equal
            // Base. No test runs before that line appears.
            Assert.Equal(Base, proceso.StandardOutput.ReadLine());
        }

        public void Dispose() {
            // xUnit disposes the fixture once, after the last test in the class.
            proceso.Kill();
        }
    }

    /// <summary>
    /// xUnit runs the tests of one class one after another. That is why tests can write and delete
    /// the shared servicioweb.ini without racing each other.
    /// </summary>
    public class ServicioWebTests : IClassFixture<Servidor> {
        private readonly Servidor servidor;
        /// <summary>
        /// With redirects off, SubmitRedirects sees the 302 and its Location instead of fetching
        /// the target.
        /// </summary>
        private readonly HttpClient cliente = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public ServicioWebTests(Servidor servidor) {
            this.servidor = servidor;
        }

        private HttpResponseMessage Enviar(String metodo, String ruta, String cuerpo = null, String referer = null, String origin = null, String tipo = "text/plain; charset=utf-8") {
            HttpRequestMessage peticion = new HttpRequestMessage(new HttpMethod(metodo), servidor.Base + ruta);
            // A body is attached only when cuerpo is given, so GET and OPTIONS go out without
            // content.
            if (cuerpo != null) {
                peticion.Content = new StringContent(cuerpo, Encoding.UTF8);
                // This replaces the Content-Type that StringContent sets by default, so a
                // multipart boundary or another type reaches the server.
                peticion.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(tipo);
            }
            if (referer != null)
                peticion.Headers.Referrer = new Uri(referer);
            if (origin != null)
                peticion.Headers.Add("Origin", origin);
            return cliente.SendAsync(peticion).Result;
        }

        private String Texto(String metodo, String ruta, String cuerpo = null) {
            return Enviar(metodo, ruta, cuerpo).Content.ReadAsStringAsync().Result;
        }

        private const String Limite = "XyZlimite";

        // A form as a browser sends it: files in field upfile, then the fields.
        private static String Formulario(String[] ficheros, params String[] campos) {
            // Fields are read in name/value pairs. For example, "que","uno","token","abc" gives
            // two fields.
            StringBuilder sb = new StringBuilder();
            foreach (String fichero in ficheros)
                sb.Append("--" + Limite + "\r\nContent-Disposition: form-data; name=\"upfile\"; filename=\"" + fichero + "\"\r\nContent-Type: text/plain\r\n\r\ncontenido de " + fichero + "\r\n");
            for (int i = 0; i < campos.Length; i += 2)
                sb.Append("--" + Limite + "\r\nContent-Disposition: form-data; name=\"" + campos[i] + "\"\r\n\r\n" + campos[i + 1] + "\r\n");
            return sb.Append("--" + Limite + "--\r\n").ToString();
        }

        // The answer with its paths' separators, JSON-escaped or not, as '/'.
        private String Subir(String ruta, String formulario) {
            HttpResponseMessage r = Enviar("POST", ruta, formulario, null, null, "multipart/form-data; boundary=" + Limite);
            // A JSON-escaped separator arrives as two backslashes and becomes one '/'. A plain
            // backslash becomes '/'. Swapping the two replacements would turn the escaped pair
            // into "//".
            return r.Content.ReadAsStringAsync().Result.Replace("\\\\", "/").Replace('\\', '/');
        }

        private String Sesion() {
            return "IP=127.0.0.1&Host=" + new Uri(servidor.Base).Authority + "&Referer=";
        }

        [Fact]
        public void GetComandoHandsOnCommandAndQuery() {
            HttpResponseMessage r = Enviar("GET", "listado?a=1&b=dos");
            // The command comes back first and the session is empty. The query is handed on as it
            // was sent.
            Assert.Equal("listado||a=1&b=dos", r.Content.ReadAsStringAsync().Result);
            Assert.Equal("*", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void PspagoAnswersTheRedirectUrl() {
            // The tags are escaped into one query value. The answer is the URL that follows
            // "redirect:" in the session.
            Assert.Equal("http://shop/ok", Texto("GET", "pspago?m=" + Uri.EscapeDataString("<sesion>redirect:http://shop/ok</sesion><body>x</body>")));
        }

        [Fact]
        public void ComandoAndPostComandoGetSendSoap() {
            // Comando sends keys with empty values as its session, while the GET PostComando sends
            // none. Both answers are XML-escaped and wrapped, because they return String.
            Assert.Contains("soap|IP=&amp;Host=&amp;Referer=|&lt;x&gt;1&lt;/x&gt;</string>", Texto("GET", "Comando?body=%3Cx%3E1%3C%2Fx%3E"));
            Assert.Contains("soap||&lt;x&gt;1&lt;/x&gt;</string>", Texto("GET", "PostComando?cmd=%3Cx%3E1%3C%2Fx%3E"));
        }

        [Fact]
        public void PostComandoDecodesTheForm() {
            HttpResponseMessage r = Enviar("POST", "PostComando", "%3Cx%3E1%3C%2Fx%3E");
            // The URL-encoded body comes back decoded, along with the full session.
            Assert.Equal("soap|" + Sesion() + "|<x>1</x>", r.Content.ReadAsStringAsync().Result);
            Assert.Equal("*", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void Xjs() {
            Assert.Equal("xjs||a=1", Texto("POST", "xjs", "a=1"));
        }

        [Fact]
        public void JsonJoinsTheQueryToTheSessionAndAnswers404() {
            // The query joins the session with '&'. The non-ASCII body must survive the UTF-8
            // round trip.
            Assert.Equal("json|" + Sesion() + "&x=1|{\"q\":\"ñandú\"}", Texto("POST", "json?x=1", "{\"q\":\"ñandú\"}"));
            // A session of "#404#" turns into a 404 status with an empty body.
            HttpResponseMessage r = Enviar("POST", "json", "<sesion>#404#</sesion><body>nada</body>");
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
            Assert.Equal("", r.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AppTurnsHeadLinesIntoHeaders() {
            // Each "Name: value" line in head becomes a header. Content-Type lands among the
            // content headers.
            HttpResponseMessage r = Enviar("POST", "app", "<head>Content-Type: application/json\r\nX-Test: 1</head><body>{\"ok\":1}</body>");
            Assert.Equal("{\"ok\":1}", r.Content.ReadAsStringAsync().Result);
            Assert.Equal("application/json", r.Content.Headers.ContentType.MediaType);
            Assert.Equal("1", r.Headers.GetValues("X-Test").Single());
        }

        [Fact]
        public void Version() {
            Assert.Equal("3.0.0000", Texto("POST", "version", ""));
        }

        [Fact]
        public void InfoTakesTheApplicationFromTheQuery() {
            // A query with no '=' names the application.
            Assert.Equal("MIAPP|{\"k\":1}", Texto("POST", "info?MIAPP", "{\"k\":1}"));
        }

        [Fact]
        public void SysAsksForMenfisnet() {
            Assert.Equal("MENFISNET|{}", Texto("GET", "sys"));
        }

        [Fact]
        public void SubmitRedirects() {
            HttpResponseMessage r = Enviar("POST", "submit", "<sesion>redirect:http://front/home</sesion><body>bienvenido</body>");
            Assert.Equal(HttpStatusCode.Found, r.StatusCode);
            Assert.Equal("http://front/home", r.Headers.Location.OriginalString);
        }

        [Fact]
        public void UploadHandsOnSavedFileAndFields() {
            String r = Subir("upload", Formulario(new[] { "f.txt" }, "que", "uno", "token", "abc"));
            // The upload is saved as Temporal/f.txt and is gone again once the call returns.
            Assert.Equal("uploadfichero|" + Sesion() + "|archivo=" + Servidor.Temporal + "/f.txt|&que=uno&token=abc", r);
            Assert.False(File.Exists(Servidor.Temporal + "/f.txt"));
            // With the log on, tracing leaves the temporary folder where it is.
            String ini = Path.Combine(Servidor.Dir, "servicioweb.ini");
            File.WriteAllText(ini, "LOG.ACTIVA=true\n");
            try {
                // With logging on, the same request must give the same answer and the same saved
                // path.
                Assert.Equal(r, Subir("upload", Formulario(new[] { "f.txt" }, "que", "uno", "token", "abc")));
            } finally {
                File.Delete(ini);
            }
        }

        [Fact]
        public void UploadfileJoinsTheQueryToTheSession() {
            String r = Subir("uploadfile?s=1", Formulario(new[] { "f.txt" }, "token", "abc"));
            Assert.Equal("uploadfile|" + Sesion() + "&s=1|archivo=" + Servidor.Temporal + "/f.txt|&token=abc", r);
        }

        [Fact]
        public void AppUploadfileSendsJson() {
            String r = Subir("appUploadfile?s=1", Formulario(new[] { "f.txt" }, "token", "abc"));
            // appUploadfile saves under a nested Temporal/upload folder and reports the path
            // JSON-escaped.
            String fichero = Servidor.Temporal + "/Temporal/upload/f.txt";
            Assert.Equal("app|" + Sesion() + "&s=1|{\"Request\":{ \"Parameters\":{\"command\":\"uploadfile\",\"archivo\":[\"" + fichero + "\"],\"token\":\"abc\"}}}", r);
            Assert.False(File.Exists(fichero));
        }

        [Fact]
        public void OptionsAllowsTheRefererHost() {
            // Only a Referer is sent. The allowed origin is its scheme and host, without the path.
            HttpResponseMessage r = Enviar("OPTIONS", "json", null, "https://front.example/page");
            Assert.Equal("https://front.example", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(r.Headers.Contains("Access-Control-Allow-Credentials"));
            Assert.Equal("GET, POST, OPTIONS", r.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("*", r.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("1728000", r.Headers.GetValues("Access-Control-Max-Age").Single());
        }

        [Fact]
        public void ResponseParamsTakesTheAnswerApart() {
            // Text around the tags and inside body is trimmed. Text without tags is taken as the
            // whole body. Any input that opens tags but leaves body untagged or unclosed throws.
            ServicioWeb.ResponseParams r = new ServicioWeb.ResponseParams(" <sesion>s</sesion><head>H: v</head><body> b </body> ");
            Assert.Equal(new[] { "s", "H: v", "b" }, new[] { r.Sesion, r.Head, r.Body });
            Assert.Equal("texto suelto", new ServicioWeb.ResponseParams("texto suelto").Body);
            Assert.Throws<ArgumentException>(() => new ServicioWeb.ResponseParams("<head>H: v</head>b"));
            Assert.Throws<ArgumentException>(() => new ServicioWeb.ResponseParams("<sesion>s</sesion><body>b"));
        }

        [Fact]
        public void ResponseParamsAllowsTheCallersOrigin() {
            // The caller's Origin is echoed back, whether it is "*" or a host, and no credentials
            // header is sent.
            HttpResponseMessage todos = Enviar("POST", "app", "x", null, "*");
            Assert.Equal("*", todos.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(todos.Headers.Contains("Access-Control-Allow-Credentials"));
            HttpResponseMessage uno = Enviar("POST", "app", "x", null, "http://front.example");
            Assert.Equal("http://front.example", uno.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(uno.Headers.Contains("Access-Control-Allow-Credentials"));
            // Even when head asks for the literal origin, the answer carries the caller's Origin.
            HttpResponseMessage cabecera = Enviar("POST", "app", "<head>Access-Control-Allow-Origin: origin</head><body>x</body>", null, "http://front.example");
            Assert.Equal("http://front.example", cabecera.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void MultipartParsersTakeFilesAndFields() {
            // The quote and backslash in a field stay raw in the plain parser's Params. The JSON
            // parser escapes them as in a JSON string.
            byte[] formulario = Encoding.UTF8.GetBytes(Formulario(new[] { "a.txt", "b.txt" }, "que", "uno", "token", "a\"b\\c"));
            ServicioWeb.MultipartParser plano = new ServicioWeb.MultipartParser(new MemoryStream(formulario), new String[0]);
            Assert.True(plano.Success);
            Assert.Equal(new[] { "a.txt", "b.txt" }, plano.Files.Select(f => f.FileName));
            Assert.Equal("contenido de b.txt", Encoding.UTF8.GetString(plano.Files[1].FileContents));
            Assert.Equal("que=uno&token=a\"b\\c", plano.Params);
            ServicioWeb.JsonMultipartParser json = new ServicioWeb.JsonMultipartParser(new MemoryStream(formulario), new String[0]);
            Assert.Equal(new[] { "a.txt", "b.txt" }, json.Files.Select(f => f.FileName));
            Assert.Equal("\"que\":\"uno\",\"token\":\"a\\\"b\\\\c\"", json.Params);
            // A boundary with no line break after it makes both parsers report failure.
            byte[] sinSalto = Encoding.UTF8.GetBytes("--" + Limite);
            Assert.False(new ServicioWeb.MultipartParser(new MemoryStream(sinSalto), new String[0]).Success);
            Assert.False(new ServicioWeb.JsonMultipartParser(new MemoryStream(sinSalto), new String[0]).Success);
        }

        [Fact]
        public void UploadWritesNoServerScripts() {
            // Links in the temporary folder show what SaveFile wrote after upload has deleted them.
            String[] nombres = { "s.txt", "s.php", "s.js", "s.aspx", "s.aspx." };
            String destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(destino);
            Directory.CreateDirectory(Servidor.Temporal);
            foreach (String nombre in nombres) {
                File.WriteAllText(Path.Combine(destino, nombre), "viejo");
                // Each name in Temporal becomes a symbolic link to a file holding "viejo". A write
                // through the link changes the target, which outlives upload's delete.
                Process.Start("ln", "-sf " + Path.Combine(destino, nombre) + " " + Servidor.Temporal + "/" + nombre).WaitForExit();
            }
            Subir("upload", Formulario(nombres));
            // Only s.txt is written. The script extensions, including "s.aspx." with its trailing
            // dot, are left untouched.
            Assert.Equal(new[] { "contenido de s.txt", "viejo", "viejo", "viejo", "viejo" }, nombres.Select(n => File.ReadAllText(Path.Combine(destino, n))));
            Directory.Delete(destino, true);
        }

        // A field whose answer from psws.dll leaves its body open.
        private const String Abierto = "<sesion>s</sesion><body>x";

        [Fact]
        public void UploadfileErrorLogsUnlessTheIniTurnsTheLogOff() {
            String logs = Path.Combine(Servidor.Dir, "logs");
            String ini = Path.Combine(Servidor.Dir, "servicioweb.ini");
            // The old logs are removed so that the final check sees only this test's log file.
            if (Directory.Exists(logs))
                Directory.Delete(logs, true);
            File.WriteAllText(ini, "LOG.ACTIVA=false\n");
            try {
                Assert.Equal("", Subir("uploadfile", Formulario(new[] { "f.txt" }, "token", Abierto)));
            } finally {
                File.Delete(ini);
            }
            // With LOG.ACTIVA=false, the failing upload must not create the logs folder.
            Assert.False(Directory.Exists(logs));
            // Once the ini is gone, the same error writes exactly one log file.
            Assert.Equal("", Subir("uploadfile", Formulario(new[] { "f.txt" }, "token", Abierto)));
            Assert.Contains("C# - Error-> UPLOAD: El tag del cuerpo no está cerrado", File.ReadAllText(Directory.GetFiles(logs).Single()));
        }

        [Fact]
        public void RetaXmlLeavesOutZeroAndEmptyValues() {
            // RETAXml uses none of the state that the constructor loads.
            ServicioWeb servicio = (ServicioWeb)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ServicioWeb));
            Assert.Contains("<RETS><RET><valor>5</valor><mensaje>mal</mensaje></RET></RETS>", servicio.RETAXml(5, "mal"));
            Assert.Contains("<RETS><RET><valor>1</valor></RET></RETS>", servicio.RETAXml(1));
            // A zero valor and an empty mensaje are both left out, which gives an empty RET
            // element.
            Assert.Contains("<RETS><RET /></RETS>", servicio.RETAXml(0, ""));
        }
    }
}
