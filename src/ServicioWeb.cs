/*
 * Exposes a WCF web service that forwards HTTP requests to functions exported by a native library
 * loaded at run time, and turns their text replies into HTTP responses. The service is per-call,
 * so every request gets a new instance whose constructor resolves folders, reads the ini settings
 * and loads the library. Operations gather the body, headers, client address and query text into a
 * RequestParams. PSWebService or InfoWebService then calls the native Solve or Info export, and
 * ResponseParams splits the reply into session, head and body, copying head lines into response
 * headers. Multipart uploads are parsed by two nested parsers, saved to a temporary folder, passed
 * on by path and then deleted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace ServicioWeb
{
    /// <summary>
    /// InstanceContextMode.PerCall creates a fresh ServicioWeb for every request. The constructor's
    /// folder setup, ini read and library load therefore run once per call, and ipAddress, hostName
    /// and referer start out null on each request. ASP.NET compatibility is allowed but not
    /// required, so HttpContext.Current can be null, for example under the self-host in Main.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Single)]
    public class ServicioWeb : IServicioWeb {
        /// <summary>
        /// Prefix looked for at the start of the session text the native code returns; the rest of
        /// that text is treated as a URL. pspago, App_lvl01 and validateID_lvl01 return the URL as
        /// the reply body. submit, upload, uploadfile and AppUploadfile_lvl01 instead send it as a
        /// 302 Location header.
        /// </summary>
        private const String Redireccion = "redirect:";
        /// <summary>
        /// Marker checked only by json: a native session text that starts with it turns the reply
        /// into an empty body with status 404.
        /// </summary>
        private const String NotFound = "#404#";
        /// <summary>
        /// Extensions that SaveFile refuses to write. The entries are lowercase with a leading dot
        /// because SaveFile compares the lowercased result of Path.GetExtension against them by
        /// exact match.
        /// </summary>
        private static readonly String[] Ejecutables = { ".php", ".phtml", ".js", ".asp", ".asa", ".aspx", ".ascx", ".ashx", ".asmx", ".asax", ".axd", ".svc",
            ".cshtml", ".vbhtml", ".config", ".cer", ".shtml", ".stm", ".exe", ".dll", ".bat", ".cmd", ".cgi", ".pl" };
        /// <summary>
        /// Set from HttpContext.Current in the constructor, so it is null when the service runs
        /// without an ASP.NET context.
        /// </summary>
        public HttpContext context;
        /// <summary>
        /// Signatures of the native exports. Parameter order and types must match the exported
        /// functions exactly, because GetDelegateForFunctionPointer binds arguments by position
        /// with no check against the library.
        /// </summary>
        private delegate int ComandoDelegate(String cmd, String dirtmp, String sessionIn);
        private delegate int ComandoWebDelegate(String cmd, String postedParams, String dirtmp, String sessionInp, String headers, bool returnHeaders);
        /// <summary>
        /// Info and Solve return a pointer to a BSTR allocated by the native side. InfoWebService
        /// and PSWebService copy it into a managed string and then release it with FreeBSTR.
        /// </summary>
        private delegate IntPtr InfoDelegate(String class_path, String application, String body_params);
        /// <summary>
        /// PSWebService passes RequestParams fields in this order: session, headers, body, temp
        /// folder, library folder, command.
        /// </summary>
        private delegate IntPtr SolveDelegate(String sesionIn, String head_params, String body_params, String dirtmp, String class_path, String comando);
        /// <summary>
        /// Win32 loader imports. LoadLibrary returns IntPtr.Zero when the file cannot be loaded,
        /// and GetProcAddress returns IntPtr.Zero for a missing export. loadCppBinary feeds both
        /// results straight into LoadFunction, so a missing library or export shows up there as an
        /// exception.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern IntPtr LoadLibrary(string path);
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hLibModule);
        /// <summary>
        /// ANSI character set because GetProcAddress looks up export names as single-byte strings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr h, string nom);
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern Int64 GetLastError();

        /// <summary>
        /// Folder of the executing assembly, set by Variables. It is the folder of the native
        /// library and of servicioweb.ini, the base of the logs folder, and the class_path sent
        /// with every native call.
        /// </summary>
        private string dllBasePath;
        
        /// <summary>
        /// Handle of the loaded native library; IntPtr.Zero means nothing is loaded. loadCppBinary
        /// frees a non-zero handle before loading again. The app, version, info, sys, appUploadfile
        /// and validateId operations free it and reset it to zero, so the finalizer does not free
        /// it a second time.
        /// </summary>
        private IntPtr hmodule;
        /// <summary>
        /// Export addresses, and the delegates built from them, are valid only while hmodule is
        /// loaded. After an operation frees the library, the delegates must not be called on the
        /// same instance unless loadCppBinary runs first.
        /// </summary>
        private IntPtr ptrComando;
        private IntPtr ptrComandoWeb;
        private IntPtr ptrSolve;
        private IntPtr ptrInfo;

        private ServicioWeb.ComandoDelegate fComando;
        private ServicioWeb.ComandoWebDelegate fComandoWeb;
        /// <summary>
        /// fSolve is invoked by PSWebService and fInfo by InfoWebService.
        /// </summary>
        private ServicioWeb.SolveDelegate fSolve;
        private ServicioWeb.InfoDelegate fInfo;

        /// <summary>
        /// Settings read by Boot from servicioweb.ini as raw key and value text. The first
        /// occurrence of a key wins, and LOG.ACTIVA is added as true when the file does not set it,
        /// which turns logging on by default.
        /// </summary>
        private Dictionary<String, String> Ini = new Dictionary<String, String>();
        /// <summary>
        /// Log folder, recomputed by Traza on each write as dllBasePath plus a logs subfolder.
        /// </summary>
        private string dirLog;
        public bool hayTraza;
        /// <summary>
        /// Folder named Temporal beside the assembly folder, created by Variables. It is passed to
        /// the native code as dirtmp, and the upload operations keep received files there until the
        /// native call returns.
        /// </summary>
        private string dirTmp;

        /// <summary>
        /// Client details filled by the operation methods from the incoming message properties and
        /// joined by SessionToString. With per-call instances they begin null on every request, and
        /// a null joins as empty text. A request whose properties could not be read therefore sends
        /// IP=&amp;Host=&amp;Referer=.
        /// </summary>
        private string ipAddress;
        public string hostName;
        private string referer;
        private const bool hostNameSinPuerto = false;

        /// <summary>
        /// The constructor.
        /// </summary>
        public ServicioWeb() {
            // Read in the constructor because it runs on the request thread; the value is null
            // outside ASP.NET compatibility hosting.
            context = HttpContext.Current;
            this.hmodule = IntPtr.Zero;
            this.ptrComando = IntPtr.Zero;
            this.ptrComandoWeb = IntPtr.Zero;
            this.ptrSolve = IntPtr.Zero;
            this.ptrInfo = IntPtr.Zero;
            // Variables must run before loadCppBinary: it sets dllBasePath, from which the library
            // path is built, and reads the ini file through Boot.
            this.Variables();

            // Each per-call instance starts with the library loaded and its delegates ready.
            // Operations that call loadCppBinary again free this handle first, so one instance
            // holds at most one load.
            loadCppBinary();
        }

        /// <summary>
        /// Builds the endpoint binding used by Main. The WebHttpBinding is copied into a
        /// CustomBinding so its WebMessageEncodingBindingElement can be reached and given a
        /// RawMapper as ContentTypeMapper. That mapper chooses the message format for each incoming
        /// content type.
        /// </summary>
        private static Binding GetBinding() {
            CustomBinding binding = new CustomBinding(new WebHttpBinding());
            binding.Elements.Find<WebMessageEncodingBindingElement>().ContentTypeMapper = new RawMapper();
            return binding;
        }

        /// <summary>
        /// Self-host entry point. The first command-line argument, when given, is the base address;
        /// otherwise the fixed local address below is used.
        /// </summary>
        public static void Main(String[] args) {
            WebServiceHost host = new WebServiceHost(typeof(ServicioWeb), new Uri(args.Length > 0 ? args[0] : "http://localhost:8080/"));
            host.AddServiceEndpoint(typeof(IServicioWeb), GetBinding(), "");
            host.Open();
            Console.WriteLine(host.BaseAddresses[0]);
            // The host is never closed: the main thread sleeps forever so the process keeps
            // serving until it is stopped from outside.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The destructor.
        /// </summary>
        ~ServicioWeb() {
            //Release all globals created in the class.
            if (this.hmodule != IntPtr.Zero) {
                // Finalizer cleanup for instances whose library no operation freed, such as those
                // created for Comando, GetComando or the post operations. It runs on the finalizer
                // thread at an unspecified time after the request.
                ServicioWeb.FreeLibrary(this.hmodule);
            }
        }

        /// <summary>
        /// Generates an xml message from an object and adds it to the message
        /// </summary>
        /// <param name="xe">Message</param>
        /// <param name="nom">Element name</param>
        /// <param name="value">Value of the element</param>
        public void nuevoElementoXml(XmlDocument doc, ref XmlElement xe, String nom, Object value) {
            // Adds nothing for values treated as empty: null, an empty string, an int, short or
            // double equal to zero, false, or a zero-length byte array. For example, RETAXml(0)
            // produces a RET with no valor element, while RETAXml(1) adds valor 1.
            if (value == null)
                return;

            if (value is String)
                if (String.IsNullOrEmpty(value as String))
                    return;

            if (value is int)
                if (Convert.ToInt32(value) == 0)
                    return;

            if (value is short)
                if (Convert.ToInt16(value) == 0)
                    return;

            if (value is double)
                if (Convert.ToDouble(value) == 0.0D)
                    return;

            if (value is bool)
                if (Convert.ToBoolean(value) == false)
                    return;

            if (value is Byte[])
                if ((value as Byte[]).Length == 0)
                    return;

            XmlElement xpar = doc.CreateElement(nom);
            String valor = "";
            // Byte arrays are written as ASCII text, so any byte above 127 becomes a question
            // mark. Other values use ToString, which for double follows the current culture.
            if (value is Byte[]) {
                valor = System.Text.Encoding.ASCII.GetString(value as byte[]);
            } else
                valor = value.ToString();

            xe.AppendChild(xpar);
            XmlText txt = doc.CreateTextNode(valor);
            xpar.AppendChild(txt);
        }

        /// <summary>
        /// Builds an XML RETS with a return number and a message.
        /// </summary>
        /// <param name="valor">The number of the return.</param>
        /// <param name="mensaje">The message of the return.</param>
        /// <returns></returns>
        public String RETAXml(int valor, String mensaje = null) {
            // Builds the RETS reply: an XML declaration, a namespaced root, and one RETS/RET pair
            // holding valor and, when given, mensaje. For RETAXml(1, "fallo") the RET holds valor
            // 1 and mensaje fallo.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = doc.CreateElement("namespace:PSParámetros", "http://schemas.example/PSParámetros/2011/v1.0/PSParámetros");
            doc.AppendChild(root);
            XmlElement rets = doc.CreateElement("RETS");
            // The root is appended first and the declaration is then inserted before it, so the
            // declaration ends up as the first node of the document.
            doc.InsertBefore(xmlDeclaration, doc.DocumentElement);
            root.AppendChild(rets);
            XmlElement ret = doc.CreateElement("RET");
            nuevoElementoXml(doc, ref ret, "valor", valor);
            if (!String.IsNullOrEmpty(mensaje))
                nuevoElementoXml(doc, ref ret, "mensaje", mensaje);
            rets.AppendChild(ret);

            // The document is serialized without indentation through an XmlTextWriter over a
            // StringWriter, and the collected text is returned.
            StringWriter sw = new StringWriter();
            XmlTextWriter textWriter = new XmlTextWriter(sw);
            doc.WriteTo(textWriter);
            return sw.ToString();
        }

        /// <summary>
        ///  Builds an error return in RETS xml format.
        /// </summary>
        /// <param name="mensaje">The error description.</param>
        /// <returns></returns>
        protected String RETERROR(String mensaje = null) {
            // Error form of RETAXml with valor fixed at 1. A null or empty message becomes "",
            // which RETAXml leaves out, giving a RET with only valor 1.
            return RETAXml(1, String.IsNullOrEmpty(mensaje) ? "" : mensaje);
        }

        /// <summary>
        /// Wraps a raw export address in a delegate of type T; the caller casts the result back to
        /// T. Marshal.GetDelegateForFunctionPointer throws ArgumentNullException for IntPtr.Zero,
        /// and this is where a missing library or export surfaces.
        /// </summary>
        private Delegate LoadFunction<T>(IntPtr functionAddress) {
            return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(functionAddress, typeof(T));
        }

        private void loadCppBinary() {
            //Start the libraries
            String cppDLL = ConfigurationManager.AppSettings["SWBinary"];
            // The SWBinary appSettings entry names the native library file. When it is absent or
            // empty, the default file name below is used.
            if (String.IsNullOrEmpty(cppDLL))
                cppDLL = "psws.dll";

            // The name is joined to dllBasePath, so the library must sit in this assembly's
            // folder, or the setting must hold a path relative to that folder.
            String nomLibreria = this.dllBasePath + "/" + cppDLL;

            // Any handle this instance already holds is released first, so the constructor and
            // later calls from operations such as app or info keep a single load per instance.
            if (this.hmodule != IntPtr.Zero)
                ServicioWeb.FreeLibrary(this.hmodule);
            this.hmodule = ServicioWeb.LoadLibrary(nomLibreria);
            // Addresses are looked up by exact export name; a different or decorated name on the
            // native side leaves the pointer at zero.
            this.ptrComando = ServicioWeb.GetProcAddress(this.hmodule, "Comando");
            this.ptrComandoWeb = ServicioWeb.GetProcAddress(this.hmodule, "ComandoWeb");
            this.ptrSolve = ServicioWeb.GetProcAddress(this.hmodule, "Solve");
            this.ptrInfo = ServicioWeb.GetProcAddress(this.hmodule, "Info");

            // Delegates are created for all four exports here, so each name must be exported by
            // the library or this step throws and the request fails.
            this.fComando = (ServicioWeb.ComandoDelegate)LoadFunction<ComandoDelegate>(this.ptrComando);
            this.fComandoWeb = (ServicioWeb.ComandoWebDelegate)LoadFunction<ComandoWebDelegate>(this.ptrComandoWeb);
            this.fSolve = (ServicioWeb.SolveDelegate)LoadFunction<SolveDelegate>(this.ptrSolve);
            this.fInfo = (ServicioWeb.InfoDelegate)LoadFunction<InfoDelegate>(this.ptrInfo);
        }

        public void Variables() {
            // CodeBase is a file URI. UriBuilder extracts its path, and UnescapeDataString turns
            // escapes such as %20 back into characters before the path is used on disk.
            var uriBuilder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            var assemblyLocation = Uri.UnescapeDataString(uriBuilder.Path);

            this.dllBasePath = System.IO.Path.GetDirectoryName(assemblyLocation);

            // The parent folder is found by cutting at the last separator. For an assembly in
            // C:\site\bin the parent is C:\site, and dirTmp becomes C:\site\Temporal. This search
            // depends on GetDirectoryName having already converted the URI's forward slashes to
            // backslashes.
            var dirParent = this.dllBasePath.Substring(0, this.dllBasePath.LastIndexOf(Path.DirectorySeparatorChar));
            dirTmp = dirParent + "\\" + "Temporal";
            // CreateDirectory has no effect when the folder already exists, so it runs on every
            // request, and again from upload, without error.
            Directory.CreateDirectory(dirTmp);

            // Boot needs dllBasePath, set above, to locate servicioweb.ini.
            this.Boot();
        }

        /// <summary>
        /// Entry trace with the command text, process id, managed thread id and local time. Traza
        /// prefixes its own Pid, THid and Time line, so each entry records them twice.
        /// </summary>
        private void TrazaIn(String cmd) {
            StringBuilder message = new StringBuilder();
            message.Append("C# - Entrando-> Comando: " + cmd + " Pid: " + Process.GetCurrentProcess().Id.ToString() +
                " THid: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " Time: " + DateTime.Now.ToString() + "\n");
            Traza(message.ToString());
        }

        private void TrazaOut(String cmd) {
            StringBuilder message = new StringBuilder();
            message.Append("C# - Saliendo-> Comando. " + cmd + " Pid: " + Process.GetCurrentProcess().Id.ToString() +
                " THid: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " Time: " + DateTime.Now.ToString() + "\n");
            Traza(message.ToString());
        }

        /// <summary>
        /// Appends a text block to the day's log file. Nothing is written unless LOG.ACTIVA equals
        /// true, ignoring case; Boot supplies true when the ini file does not set it.
        /// </summary>
        private void Traza(String texto) {
            string trazaActiva;
            if (this.Ini.TryGetValue("LOG.ACTIVA", out trazaActiva) && (trazaActiva.ToLower().CompareTo("true") == 0)) {
                var uriBuilder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
                var assemblyLocation = Uri.UnescapeDataString(uriBuilder.Path);

                var dirLocation = Path.GetDirectoryName(assemblyLocation);
                var dirParent = dirLocation.Substring(0, dirLocation.LastIndexOf(Path.DirectorySeparatorChar));

                // dirTmp is rebuilt from the assembly location exactly as Variables builds it, so
                // its value stays the same.
                dirTmp = dirParent + "\\" + "Temporal";
                dirLog = dllBasePath + "\\logs";
                // File.Exists returns false for a folder, so CreateDirectory is reached on each
                // write; it has no effect when the folder already exists.
                if (!File.Exists(dirLog))
                    Directory.CreateDirectory(dirLog);

                DateTime hoy = System.DateTime.Now;
                // One file per local day, named c#_ followed by the date in yyyyMMdd form and
                // .log.
                String nomFichero = "c#_" + hoy.ToString("yyyyMMdd") + ".log";
                String ficTraza = dirLog + "\\" + nomFichero;
                bool ok = false;
                // The write is retried every 500 milliseconds while opening or writing raises
                // IOException, for example when another request or process holds the file. The
                // loop ends only when a write succeeds.
                while (!ok) {
                    try {
                        // The StreamWriter opens in append mode and is disposed after each block,
                        // releasing the file for other writers.
                        using (System.IO.StreamWriter file = new System.IO.StreamWriter(ficTraza, true)) {
                            file.WriteLine("Pid: " + Process.GetCurrentProcess().Id.ToString() + 
                                " THid: " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " Time: " + DateTime.Now.ToString());
                            file.WriteLine(texto + "\n");
                            ok = true;
                        }
                    } catch (IOException) {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Error trace used by the operations' catch blocks; like every trace, it is dropped when
        /// LOG.ACTIVA is not true.
        /// </summary>
        public void TrazaError(String cmd) {
            StringBuilder trs = new StringBuilder();
            trs.Append("C# - Error-> ");
            trs.Append(cmd + " Pid: " + Process.GetCurrentProcess().Id.ToString() + " THid: " + 
                System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + " Time: " + DateTime.Now.ToString() + "\n");
            Traza(trs.ToString());
        }

        /// <summary>
        /// Loads servicioweb.ini from dllBasePath into Ini, skipping a missing file, then makes
        /// sure LOG.ACTIVA has a value.
        /// </summary>
        private void Boot() {
            String iniServicio = @"\servicioweb.ini";
            String iniPath = dllBasePath + iniServicio;
            if (File.Exists(iniPath)) {
                String[] lines = System.IO.File.ReadAllLines(iniPath);
                foreach (String line in lines) {
                    // Only lines longer than two characters that contain = are used. The text is
                    // split at the first =, so A=b=c gives key A and value b=c. Nothing is
                    // trimmed, so "A = b" gives key "A " and value " b".
                    if (line.Length > 2 && line.Contains("=")) {
                        // This trace goes through Traza, which looks up LOG.ACTIVA in Ini. Lines
                        // read before the file's own LOG.ACTIVA entry therefore write nothing,
                        // because the default is only added after the loop.
                        TrazaIn("Lectura de variable: " + iniPath);
                        int i = line.IndexOf("=");
                        String clave = line.Substring(0, i);
                        String valor = line.Substring(i + 1);
                        // The first value for a key wins and later duplicates are ignored. Because
                        // upload calls Variables again on a live instance, a second read cannot
                        // change values already loaded.
                        if (!Ini.ContainsKey(clave)) {
                            Ini.Add(clave, valor);
                        }
                    }
                }
            }

            // The default is added after reading, so LOG.ACTIVA=false in the ini file turns
            // logging off, while leaving the key out keeps it on.
            if (!Ini.ContainsKey("LOG.ACTIVA")) {
                Ini.Add("LOG.ACTIVA", "true");
            }
        }

        /// <summary>
        /// Argument bundle for one native call. PSWebService maps its fields onto the Solve
        /// arguments, and InfoWebService uses class_path, info_application, body_params and
        /// origin_url.
        /// </summary>
        public class RequestParams
        {
            public String sessionIn;
            public String comando;
            public String info_application;
            public String head_params;
            public String body_params;
            public String dirtmp;
            public String class_path;
            public String origin_url;

            /// <summary>
            /// reset sets every field to an empty string, so fields a caller leaves unset reach the
            /// native side as empty text rather than null.
            /// </summary>
            public RequestParams() {
                this.reset();
            }

            public void reset()
            {
                this.head_params = "";
                this.body_params = "";
                this.dirtmp = "";
                this.class_path = "";
                this.sessionIn = "";
                this.comando = "";

                this.origin_url = "";
                this.info_application = "";
            }
        }

        /// <summary>
        /// Parsed native reply: the constructor splits the text into session, head and body, and
        /// process applies head to the outgoing HTTP response and returns body.
        /// </summary>
        public class ResponseParams
        {
            private String head, body, sesion;

            public String Head
            {
                set { head = value; }
                get { return head; }
            }

            public String Body
            {
                set { body = value; }
                get { return body; }
            }

            public String Sesion
            {
                set { sesion = value; }
                get { return sesion; }
            }

            /// <summary>
            /// Fields start empty so that tags missing from the reply leave empty strings. build
            /// throws ArgumentException when head or sesion is present but the body tag is missing
            /// or unclosed.
            /// </summary>
            public ResponseParams(String text)
            {
                head = "";
                body = "";
                sesion = "";
                this.build(text);
            }

            /// <summary>
            /// Recibe un mensaje recogido del C++ y extrae los elementos de cabecera, sesión y cuerpo.
            /// </summary>
            /// <param name="text">El mensaje del C++.</param>
            private void build(String text)
            {
                // Trace for <sesion>S</sesion><head>H</head><body>B</body>. The sesion content
                // starts at 8 and its close tag is at 9, giving S. The head tag sits at 18, so its
                // content runs from 24 to 25, giving H. The body tag at 32 gives B from 38.
                text = text.Trim();
                String sesion_open = "<sesion>";
                String sesion_close = "</sesion>";
                int iname_s0 = text.IndexOf(sesion_open);
                int iname_s1 = text.IndexOf(sesion_close);
                // Maps the opening tag's position to the index just after the tag, and a missing
                // tag (-1) to 0; every later check reads zero as absent. A tag at position 0 still
                // gets a non-zero start because the tag length is added.
                iname_s0 = iname_s0 == 0 && text.StartsWith(sesion_open) ? sesion_open.Length : iname_s0 > 0 ? iname_s0 + sesion_open.Length : 0;
                // A missing close tag makes the length negative, which the later checks also treat
                // as absent.
                int ilen_s0 = iname_s1 - iname_s0;

                String head_open = "<head>";
                String head_close = "</head>";
                int iname_h0 = text.IndexOf(head_open);
                iname_h0 = iname_h0 == 0 && text.StartsWith(head_open) ? head_open.Length : iname_h0 > 0 ? iname_h0 + head_open.Length : 0;
                int ilen_h0 = text.IndexOf(head_close) - iname_h0;

                String body_open = "<body>";
                String body_close = "</body>";
                int iname_b0 = text.IndexOf(body_open);
                iname_b0 = iname_b0 == 0 && text.StartsWith(body_open) ? body_open.Length : iname_b0 > 0 ? iname_b0 + body_open.Length : 0;
                int ilen_b0 = text.IndexOf(body_close) - iname_b0;

                // Head is kept only when its start is non-zero and its length is positive; text
                // outside the tags is dropped.
                this.head = (iname_h0 > 0 && ilen_h0 > 0) ? text.Substring(iname_h0, ilen_h0).Trim() : "";
                if (iname_b0 > 0 && ilen_b0 > 0)
                {
                    this.body = text.Substring(iname_b0, ilen_b0).Trim();
                }
                else if (iname_b0 <= 0 || ilen_b0 <= 0)
                {
                    // Without a usable body, the whole trimmed text becomes the body, so a plain
                    // reply such as hello yields body hello with empty head and session. This
                    // fallback is refused when head or sesion content was found.
                    if ((iname_h0 > 0 && ilen_h0 > 0) || (iname_s0 > 0 && ilen_s0 > 0))
                        throw new ArgumentException("El tag del cuerpo no está cerrado");
                    this.body = text;
                }

                // The session text is what callers of PSWebService receive as sesion_out; json,
                // pspago, submit and the upload operations look in it for the NotFound and
                // redirect markers.
                this.sesion = (iname_s0 > 0 && ilen_s0 > 0) ? text.Substring(iname_s0, ilen_s0).Trim() : "";
            }
            
            /// <summary>
            /// Completa la codificación del mensaje para enviarlo entre C++ y C#.
            /// A partir de la cabecera del mensaje, pone las instrucciones correspondientes al contenido del mensaje.
            /// Devuelve el cuerpo del mensaje.
            /// </summary>
            /// <returns></returns>
            public String process(String host = "*")
            {
                // When the native code supplies no head, the response gets an HTML content type
                // and an Access-Control-Allow-Origin of host; the default host is *.
                if (this.head.Length == 0)
                {
                    if (host.CompareTo("*") == 0)
                    {
                        // Headers.Set replaces any value already present, such as the * added by
                        // the calling operation. Headers.Add in the other branch appends to an
                        // existing value of the same name.
                        WebOperationContext.Current.OutgoingResponse.Headers.Set("Access-Control-Allow-Origin", "*");
                        WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";
                    }
                    else
                    {
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", host);
                        WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";
                    }
                }
                else
                {
                    String linea_sep = "\r\n";
                    // Head is a CRLF-separated list of Name: value lines. Empty lines and lines
                    // whose colon is missing or comes first are skipped, and name and value are
                    // trimmed.
                    String[] lineas = this.head.Split(new string[] { linea_sep }, StringSplitOptions.None);
                    foreach (String linea in lineas)
                    {
                        if (linea.Length > 0)
                        {
                            int iSep = linea.IndexOf(":");
                            if (iSep > 0)
                            {
                                String cabecera = linea.Substring(0, iSep).Trim();
                                String valor = linea.Substring(iSep + 1).Trim();
                                // Content-Type is matched ignoring case and goes to the
                                // ContentType property, overriding any type the calling operation
                                // set. For example, Content-Type: application/json followed by
                                // X-A: 1 sets the type and adds header X-A.
                                if (cabecera.ToLower().CompareTo("content-type") == 0)
                                {
                                    WebOperationContext.Current.OutgoingResponse.ContentType = valor;
                                }
                                else if (cabecera.ToLower().CompareTo("access-control-allow-origin") == 0 && valor.ToLower().CompareTo("origin") == 0)
                                {
                                    WebOperationContext.Current.OutgoingResponse.Headers.Add(cabecera, host);
                                }
                                else
                                {
                                    WebOperationContext.Current.OutgoingResponse.Headers.Add(cabecera, valor);
                                }
                            }
                        }
                    }
                }
                // Only the body is returned; callers read the session separately through Sesion.
                return this.body;
            }

            public void reset()
            {
                head = "";
                body = "";
                sesion = "";
            }
        };

        /// <summary>
        /// SOAP-style entry: sends the raw command text as body along with every incoming request
        /// header, uses the fixed command soap and the * origin, and discards the returned session.
        /// </summary>
        public string SigridWSdll(string cmd, string sessionIn) {
            RequestParams RqPrms = new RequestParams();

            RqPrms.sessionIn = sessionIn;
            // WebHeaderCollection.ToString renders the headers as Name: value lines, each ending
            // in CRLF, followed by a blank line.
            RqPrms.head_params = WebOperationContext.Current.IncomingRequest.Headers.ToString();
            RqPrms.body_params = cmd;
            RqPrms.comando = "soap";
            RqPrms.dirtmp = this.dirTmp;
            RqPrms.class_path = this.dllBasePath;
            RqPrms.origin_url = "*";

            string sessionOut;
            return PSWebService(RqPrms, out sessionOut);
        }

        /// <summary>
        /// The shorter overloads pass an empty string for headers and false for returnHeaders, and
        /// pass everything else through unchanged.
        /// </summary>
        public string SigridWebdll(string origin_url, string cmd, string postedParams, string sessionIn, out String sessionOut) {
            return SigridWebdll(origin_url, cmd, postedParams, sessionIn, "", out sessionOut);
        }

        public string SigridWebdll(string origin_url, string cmd, string postedParams, string sessionIn, string headers, out string sessionOut) {
            return SigridWebdll(origin_url, cmd, postedParams, sessionIn, headers, false, out sessionOut);
        }

        /// <summary>
        /// Copies the arguments into RequestParams, adds the temp and library folders from this
        /// instance, and returns the processed body; sessionOut receives the sesion part of the
        /// native reply.
        /// </summary>
        public string SigridWebdll(string origin_url, string cmd, string postedParams, string sessionIn, string headers, bool returnHeaders, out string sessionOut) {
            RequestParams RqPrms = new RequestParams();

            RqPrms.sessionIn = sessionIn;
            RqPrms.head_params = headers;
            RqPrms.comando = cmd;
            RqPrms.body_params = postedParams;
            RqPrms.dirtmp = this.dirTmp;
            RqPrms.class_path = dllBasePath;
            RqPrms.origin_url = origin_url;

            return PSWebService(RqPrms, out sessionOut);
        }

        public string PSWebService(RequestParams rp, out string sesion_out) {
            // Calls the native Solve export with arguments in SolveDelegate order. The delegate
            // must still point into a loaded library, so this only works between loadCppBinary and
            // the next FreeLibrary on this instance.
            IntPtr unmanagedPointer = this.fSolve.Invoke(rp.sessionIn, rp.head_params, rp.body_params, rp.dirtmp, rp.class_path, rp.comando);
            // The BSTR is copied into a managed string before FreeBSTR releases the native
            // allocation; doing the two steps in the other order would read freed memory. The
            // native side must allocate the result as a BSTR for this free to match.
            String text_final = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unmanagedPointer);
            System.Runtime.InteropServices.Marshal.FreeBSTR(unmanagedPointer);

            // Parsing can throw ArgumentException, which propagates to the calling operation.
            ResponseParams rsp = new ResponseParams(text_final);
            sesion_out = rsp.Sesion;
            // process writes headers through WebOperationContext.Current, so this must run inside
            // a WCF operation call.
            return rsp.process(rp.origin_url);
        }

        /// <summary>
        /// Same flow as PSWebService but through the Info export, which takes only the library
        /// folder, application name and body. The reply's session part is parsed but not passed
        /// back.
        /// </summary>
        public string InfoWebService(RequestParams rp) {
            IntPtr unmanagedPointer = this.fInfo.Invoke(rp.class_path, rp.info_application, rp.body_params);
            String text_final = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unmanagedPointer);
            System.Runtime.InteropServices.Marshal.FreeBSTR(unmanagedPointer);

            ResponseParams rsp = new ResponseParams(text_final);
            return rsp.process(rp.origin_url);
        }

        /// <summary>
        /// Implementation of the operation Comando in the contract IServicioWeb.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public String Comando(String body)
        {
            // Nothing in this method fills ipAddress, hostName or referer, so on a fresh per-call
            // instance the session text sent is IP=&Host=&Referer=. origin_url is empty, so a
            // reply without head gets an empty Access-Control-Allow-Origin value.
            RequestParams RqPrms = new RequestParams();

            RqPrms.sessionIn = this.SessionToString();
            RqPrms.head_params = WebOperationContext.Current.IncomingRequest.Headers.ToString();
            RqPrms.body_params = body;
            RqPrms.dirtmp = this.dirTmp;
            RqPrms.class_path = this.dllBasePath;
            RqPrms.comando = "soap";
            RqPrms.origin_url = "";

            string sessionOut;
            return PSWebService(RqPrms, out sessionOut);
        }

        /// <summary>
        /// StreamWriter encodes UTF-8 by default. The writer is flushed rather than disposed
        /// because disposing it would also close the MemoryStream, and Position is reset to 0 so
        /// WCF reads the reply from the start.
        /// </summary>
        private Stream StreamFromString(string s) {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Session text in query-string form, for example IP=a&amp;Host=b&amp;Referer=c. Values are
        /// joined as they are, and several callers append the request's own query after another
        /// &amp;.
        /// </summary>
        private String SessionToString() {
            return "IP=" + this.ipAddress + "&Host=" + this.hostName + "&Referer=" + this.referer;
        }

        public Stream GetComando(String cmd)
        {
            // The query string without its leading ?, so a request ending in ?x=1 passes x=1 on as
            // the posted parameters.
            string Param = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Query.TrimStart('?');

            // pspago goes to its own handler, which reads the client address and can replace the
            // reply with a redirect URL.
            if (cmd == "pspago")
            {
                return pspago(Param);
            }
            else
            {
                // These headers are set before the call, but process then replaces
                // Access-Control-Allow-Origin with Set, and changes the content type if the native
                // head supplies one.
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                string sessionOut;
                // Empty session text: no client details are sent to the native code on this path.
                string text_final = SigridWebdll("*", cmd, Param, "", out sessionOut);
                return StreamFromString(text_final);
            }
        }

        /// <summary>
        /// Implementation of the operation PostComando in the contract IServicioWeb.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public String PostComando(String cmd)
        {
            // The CORS headers and XML type are set before the native call. SigridWSdll passes *
            // as origin, so a reply without head makes process switch the content type to
            // text/html and reset the origin header.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml; charset=UTF-8";

            return this.SigridWSdll(cmd, "");
        }

        /// <summary>
        /// Stream variant: reads the client details, URL-decodes the whole body and sends it as a
        /// soap command with the session text. Any failure after reading is traced, and an empty
        /// reply is returned.
        /// </summary>
        public Stream PostComando(Stream Param)
        {
            String body;
            try
            {
                // Reading endpoint details is best effort. Any exception here, such as a missing
                // property, is swallowed and the fields stay null, which SessionToString turns
                // into empty values.
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    referer = requestProperties.Headers[System.Net.HttpRequestHeader.Referer];
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }


            StreamReader reader = new System.IO.StreamReader(Param);
            body = reader.ReadToEnd();
            // UrlDecode applies to the whole body, so + becomes a space and %XX sequences are
            // decoded before the native code sees them.
            body = HttpUtility.UrlDecode(body);
            reader.Dispose();
            Param.Dispose();
            try
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                return StreamFromString(this.SigridWSdll(body, SessionToString()));
            }
            catch (Exception e)
            {
                // The trace includes the decoded body; the client gets an empty body with the
                // default status.
                StringBuilder message = new StringBuilder();
                message.Append("JSON - " + body + ": " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// Same flow as the stream PostComando, but with the fixed command xjs through SigridWebdll
        /// and an empty session text, so the client details read below are not sent to the native
        /// code.
        /// </summary>
        public Stream xjs(Stream Param)
        {
            String body;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            StreamReader reader = new StreamReader(Param);
            body = reader.ReadToEnd();
            body = HttpUtility.UrlDecode(body);
            reader.Dispose();
            Param.Dispose();

            try
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                string sesion_w = "";
                string command = "xjs";
                string sessionOut;
                string valores = SigridWebdll("*", command, body, sesion_w, out sessionOut);

                return StreamFromString(valores);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("XJS - " + body + ": " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// JSON entry: besides body and client details, it passes all request headers and the
        /// request's query text inside the session. A native session that starts with the NotFound
        /// marker becomes a 404.
        /// </summary>
        public Stream json(Stream Param)
        {
            String body;
            String headers;
            String origin_url;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    referer = requestProperties.Headers[System.Net.HttpRequestHeader.Referer];
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            StreamReader reader = new StreamReader(Param);
            body = reader.ReadToEnd();
            body = HttpUtility.UrlDecode(body);
            headers = WebOperationContext.Current.IncomingRequest.Headers.ToString();
            // OriginalString is the full request URI; only its query part is used, below.
            origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString;
            reader.Dispose();
            Param.Dispose();
            try
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                string sesion_w = this.SessionToString();
                // The query is appended to the session text, so a request ending in ?a=1&b=2 sends
                // IP=x&Host=y&Referer=z&a=1&b=2. The > 0 test skips a URI without ?.
                if (origin_url.IndexOf("?") > 0)
                {
                    sesion_w = sesion_w + "&" + origin_url.Substring(origin_url.IndexOf("?") + 1);
                }
                string command = "json";
                string sessionOut;
                string text_final = SigridWebdll("*", command, body, sesion_w, headers, true, out sessionOut);
                // Only the prefix matters. On a match the native body is discarded and the client
                // gets 404 with an empty body.
                if (!String.IsNullOrEmpty(sessionOut) && sessionOut.StartsWith(NotFound))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return StreamFromString("");
                }
                else
                {
                    return StreamFromString(text_final);
                }
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("JSON - " + body + ": " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// Takes the query text, already stripped of ? by GetComando, URL-decodes it and sends it
        /// as pspago with the session text. A redirect session replaces the reply body with the URL
        /// rather than changing the status.
        /// </summary>
        public Stream pspago(String Param)
        {
            String body;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            body = Param;
            body = HttpUtility.UrlDecode(body);

            try
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                string command = "pspago";
                string sessionOut;
                string text_final = SigridWebdll("*", command, body, this.SessionToString(), out sessionOut);
                if (!string.IsNullOrEmpty(sessionOut))
                {
                    if (sessionOut.StartsWith(Redireccion))
                        text_final = sessionOut.Substring(Redireccion.Length);
                }
                return StreamFromString(text_final);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("PSPAGO - " + body + ": " + e.Message);
                this.TrazaError(message.ToString());
                return StreamFromString("");
            }
        }

        /// <summary>
        /// Builds the app call from the body, the request headers and the query-extended session,
        /// with the request's Origin header as the origin, so a reply without head echoes that
        /// origin. A redirect session replaces the text with its URL, and any exception becomes a
        /// JSON error envelope holding the exception message.
        /// </summary>
        public string App_lvl01(Stream Param)
        {
            // No * origin is set here; Access-Control-Allow-Origin comes only from process, which
            // uses the Origin header.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "*");
            String body, headers, origin_url, origin;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    this.hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }


            StreamReader reader = new StreamReader(Param);
            body = reader.ReadToEnd();
            body = HttpUtility.UrlDecode(body);
            headers = WebOperationContext.Current.IncomingRequest.Headers.ToString();

            origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri != null ? WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString : "";
            // An absent Origin header gives an empty origin, which process writes as an empty
            // Access-Control-Allow-Origin value when the native head is empty.
            origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Origin"].ToString() : "";
            reader.Dispose();
            Param.Dispose();

            try
            {
                string sesion_w = this.SessionToString();
                if (origin_url.IndexOf("?") > 0)
                {
                    sesion_w = sesion_w + "&" + origin_url.Substring(origin_url.IndexOf("?") + 1);
                }
                string command = "app";
                string sessionOut;
                string text_final = SigridWebdll(origin, command, body, sesion_w, headers, true, out sessionOut);
                if (!string.IsNullOrEmpty(sessionOut))
                {
                    if (sessionOut.StartsWith(Redireccion))
                        text_final = sessionOut.Substring(Redireccion.Length);
                }
                return text_final;
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Response\":{\"code\":3,\"text\":\"Error interno C#. " + message.ToString() + "\",\"version\":10}}";
            }
        }

        /// <summary>
        /// Reloads the native library for this call, runs App_lvl01, then frees the library and
        /// forces a collection, so each app request works against a freshly loaded copy.
        /// </summary>
        public Stream app(Stream Param)
        {
            this.loadCppBinary();
            Stream respuesta = StreamFromString(this.App_lvl01(Param));

            // An empty reply is replaced by a JSON error. This return comes before FreeLibrary, so
            // the handle stays loaded until the finalizer frees it.
            if (respuesta.Length == 0)
                return StreamFromString("{\"Response\":{\"code\":3,\"text\":\"Error interno C#. Respuesta vacía\",\"version\":10}}");

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            // Resetting hmodule stops the finalizer or a later loadCppBinary from freeing the same
            // handle again.
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }

        /// <summary>
        /// Reads the client details, body and URI the same way App_lvl01 does but never calls the
        /// native library; the body is read and discarded, and the constant version text is
        /// returned.
        /// </summary>
        public string version_lvl01(Stream Param)
        {
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "*");

            String body;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    this.hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }


            StreamReader reader = new StreamReader(Param);
            body = reader.ReadToEnd();
            body = HttpUtility.UrlDecode(body);

            String origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri != null ? WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString : "";
            reader.Dispose();
            Param.Dispose();

            try
            {
                string sesion_w = this.SessionToString();
                if (origin_url.IndexOf("?") > 0)
                {
                    sesion_w = sesion_w + "&" + origin_url.Substring(origin_url.IndexOf("?") + 1);
                }

                return "3.0.0000";
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Response\":{\"code\":3,\"text\":\"Error interno C#. " + message.ToString() + "\",\"version\":10}}";
            }
        }

        /// <summary>
        /// The reply is built without the library, and the handle loaded by the constructor is then
        /// freed and the heap collected, as in app.
        /// </summary>
        public Stream version(Stream Param)
        {
            Stream respuesta = StreamFromString(this.version_lvl01(Param));

            if (respuesta.Length == 0)
                return StreamFromString("{\"Response\":{\"code\":3,\"text\":\"Error interno C#. Respuesta vacía\",\"version\":10}}");

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }

        /// <summary>
        /// The text after ? is taken as the application name, so a request ending in ?NAME sends
        /// NAME as info_application. The body is URL-decoded and trimmed, and the Origin header
        /// becomes the origin. Any exception, including one from the native call, becomes a JSON
        /// object with an Error member.
        /// </summary>
        public string Info_lvl01(Stream Param)
        {

            try
            {
                String origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri != null ? WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString : "";
                int iQuery = origin_url.IndexOf('?');
                String application = "";
                if (iQuery > 0)
                    application = origin_url.Substring(iQuery + 1);

                StreamReader reader = new StreamReader(Param);
                string body = reader.ReadToEnd();
                body = HttpUtility.UrlDecode(body);

                var origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Origin"].ToString() : "";


                ServicioWeb.RequestParams RqPrms = new ServicioWeb.RequestParams();
                RqPrms.body_params = body.Trim();
                RqPrms.dirtmp = this.dirTmp;
                RqPrms.class_path = this.dllBasePath;

                RqPrms.info_application = application;
                RqPrms.origin_url = origin;

                return this.InfoWebService(RqPrms);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Error\":\"" + message.ToString() + "\"}";
            }
        }

        /// <summary>
        /// Same reload, call, free and collect cycle as app, but without the empty-reply check.
        /// </summary>
        public Stream info(Stream Param)
        {
            this.loadCppBinary();
            Stream respuesta = StreamFromString(this.Info_lvl01(Param));

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }

        /// <summary>
        /// Calls Info with a fixed application name and an empty JSON object as body; the request
        /// body is not read.
        /// </summary>
        public string Sys_lvl01()
        {

            try
            {
                String application = "MENFISNET";

                var origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Origin"].ToString() : "";


                ServicioWeb.RequestParams RqPrms = new ServicioWeb.RequestParams();
                RqPrms.body_params = "{}";
                RqPrms.dirtmp = this.dirTmp;
                RqPrms.class_path = this.dllBasePath;

                RqPrms.info_application = application;
                RqPrms.origin_url = origin;

                return this.InfoWebService(RqPrms);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Error\":\"" + message.ToString() + "\"}";
            }
        }

        /// <summary>
        /// Same reload, call, free and collect cycle as info, with no request body involved.
        /// </summary>
        public Stream sys()
        {
            this.loadCppBinary();
            Stream respuesta = StreamFromString(this.Sys_lvl01());

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }

        /// <summary>
        /// Sends the decoded body as submit_login with the session text. A redirect session sets
        /// status 302 and a Location of its URL, while the native body is still returned.
        /// </summary>
        public Stream submit(Stream Param)
        {
            String body;
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            StreamReader reader = new StreamReader(Param);
            body = reader.ReadToEnd();
            body = HttpUtility.UrlDecode(body);
            reader.Dispose();
            Param.Dispose();

            try
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                string command = "submit_login";
                string sessionOut;
                string text_final = SigridWebdll("*", command, body, this.SessionToString(), out sessionOut);
                if (!string.IsNullOrEmpty(sessionOut))
                {
                    if (sessionOut.StartsWith(Redireccion))
                    {
                        string url = sessionOut.Substring(Redireccion.Length);
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
                        WebOperationContext.Current.OutgoingResponse.Location = url;
                    }
                }
                return StreamFromString(text_final);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("SUBMIT - " + body + ": " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// Parses a multipart form, saves each file into dirTmp, sends the file paths and other
        /// form fields to the native code as uploadfichero, then deletes the files. A form without
        /// a usable file part returns an empty reply without calling the native code.
        /// </summary>
        public Stream upload(Stream stream)
        {
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            // Variables runs again here, rebuilding the folders and re-reading the ini file; keys
            // already in Ini keep their values.
            this.Variables();
            try
            {
                string[] claves = new string[14] { "que", "regide", "url", "res", "tex", "fec", "tippla", "catide", "token", "bdconex", "gratipide", "ret", "modo", "cod" };
                string resultado = "";
                MultipartParser parser = new MultipartParser(stream, claves);
                // Success is true only when at least one part had both a Content-Type and a
                // filename, so a form with only text fields stops here with an empty reply.
                if (parser.Success)
                {
                    // Save the file.
                    string path = this.dirTmp;
                    // Path.GetFileName drops any folder part of the client-supplied name, so files
                    // land directly in the temp folder; two parts with the same name overwrite
                    // each other.
                    string archs = "";
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        string filePath = Path.Combine(path, Path.GetFileName(parser.Files[i].FileName));
                        SaveFile(filePath, parser.Files[i].FileContents);
                        archs += filePath + "|";
                    }
                    // Two files a.txt and b.txt plus a field token=x give
                    // archivo=dir\a.txt|dir\b.txt|&token=x. The list keeps a trailing |, and
                    // Params follows the &.
                    String argum = "archivo=" + archs + "&" + parser.Params;

                    WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                    string command = "uploadfichero";
                    string sessionOut;
                    resultado = SigridWebdll("*", command, argum, this.SessionToString(), out sessionOut);
                    // Files are deleted whether or not SaveFile wrote them; File.Delete does not
                    // throw for a path that does not exist.
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        System.IO.File.Delete(Path.Combine(path, Path.GetFileName(parser.Files[i].FileName)));
                    }

                    if (!string.IsNullOrEmpty(sessionOut))
                    {
                        if (sessionOut.StartsWith(Redireccion))
                        {
                            string url = sessionOut.Substring(Redireccion.Length);
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
                            WebOperationContext.Current.OutgoingResponse.Location = url;
                        }
                    }
                }

                return StreamFromString(resultado);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("UPLOAD: " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// Same as upload but with command uploadfile, the request headers, and the query-extended
        /// session; the folders are not rebuilt.
        /// </summary>
        public Stream uploadfile(Stream stream)
        {
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            string origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString;

            try
            {
                string[] claves = new string[5] { "command", "description", "token", "bdconex", "typeId" };
                string resultado = "";
                MultipartParser parser = new MultipartParser(stream, claves);
                if (parser.Success)
                {
                    // Save the file.
                    string path = this.dirTmp;
                    string archs = "";
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        string filePath = Path.Combine(path, Path.GetFileName(parser.Files[i].FileName));
                        SaveFile(filePath, parser.Files[i].FileContents);
                        archs += filePath + "|";
                    }
                    String argum = "archivo=" + archs + "&" + parser.Params;

                    WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
                    WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=UTF-8";

                    var headers = WebOperationContext.Current.IncomingRequest.Headers.ToString();
                    string sesion_w = this.SessionToString();
                    if (origin_url.IndexOf("?") > 0)
                    {
                        sesion_w = sesion_w + "&" + origin_url.Substring(origin_url.IndexOf("?") + 1);
                    }
                    string command = "uploadfile";
                    string sessionOut;
                    // Uses the overload that forwards headers, so the native code sees the
                    // request's Name: value header lines.
                    resultado = SigridWebdll("*", command, argum, sesion_w, headers, true, out sessionOut);
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        System.IO.File.Delete(Path.Combine(path, Path.GetFileName(parser.Files[i].FileName)));
                    }
                    if (!string.IsNullOrEmpty(sessionOut))
                    {
                        if (sessionOut.StartsWith(Redireccion))
                        {
                            string url = sessionOut.Substring(Redireccion.Length);
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
                            WebOperationContext.Current.OutgoingResponse.Location = url;
                        }
                    }
                }

                return StreamFromString(resultado);
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("UPLOAD: " + e.Message);
                this.TrazaError(message.ToString());

                return StreamFromString("");
            }
        }

        /// <summary>
        /// JSON variant for the app command. Files go to an upload folder under dirTmp, their paths
        /// form a JSON array, and the fields from JsonMultipartParser are spliced into a
        /// Request.Parameters object.
        /// </summary>
        public string AppUploadfile_lvl01(Stream stream)
        {
            try
            {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }
            }
            catch { }

            String origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString;
            String origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Origin"].ToString() : "";

            try
            {
                string[] claves = new string[7] { "command", "description", "token", "conceptoId", "version", "application", "typeId" };
                string resultado = "";
                JsonMultipartParser parser = new JsonMultipartParser(stream, claves);
                if (parser.Success)
                {
                    // Save the file.
                    string path = this.dirTmp + "\\Temporal\\upload";
                    Directory.CreateDirectory(path);
                    string archs = "[";
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        string filePath = Path.Combine(path, Path.GetFileName(parser.Files[i].FileName));
                        SaveFile(filePath, parser.Files[i].FileContents);
                        // Paths are joined with commas, and backslashes are doubled for JSON, so
                        // C:\t\a.txt is written as "C:\\t\\a.txt".
                        if (archs.Length > 1)
                            archs += ",";
                        archs = archs + "\"" + filePath.Replace("\\", "\\\\") + "\"";
                    }

                    // With files x and y and field token t, the argument becomes {"Request":{
                    // "Parameters":{"command":"uploadfile","archivo":["x","y"],"token":"t"}}},
                    // with Params supplying the members after archivo.
                    archs += "]";
                    // Formateado para ser parseable desde C++
                    String argum = "{\"Request\":{ \"Parameters\":{\"command\":\"uploadfile\",\"archivo\":" + archs + "," + parser.Params + "}}}";

                    // Headers and the query-extended session are built as in App_lvl01, and the
                    // Origin header value is passed as the origin.
                    var headers = WebOperationContext.Current.IncomingRequest.Headers.ToString();
                    string sesion_w = this.SessionToString();
                    if (origin_url.IndexOf("?") > 0)
                    {
                        sesion_w = sesion_w + "&" + origin_url.Substring(origin_url.IndexOf("?") + 1);
                    }

                    string command = "app";
                    string sessionOut;
                    resultado = SigridWebdll(origin, command, argum, sesion_w, headers, true, out sessionOut);
                    for (int i = 0; i < parser.Files.Count; i++)
                    {
                        System.IO.File.Delete(Path.Combine(path, Path.GetFileName(parser.Files[i].FileName)));
                    }
                    if (!string.IsNullOrEmpty(sessionOut))
                    {
                        if (sessionOut.StartsWith(Redireccion))
                        {
                            string url = sessionOut.Substring(Redireccion.Length);
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
                            WebOperationContext.Current.OutgoingResponse.Location = url;
                        }
                    }
                }

                return resultado;
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Error\":\"" + message.ToString() + "\"}";
            }
        }

        public Stream appUploadfile(Stream stream)
        {

            this.loadCppBinary();
            Stream respuesta = StreamFromString(this.AppUploadfile_lvl01(stream));

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }

        /// <summary>
        /// Wraps the whole incoming message as a JSON string inside a fixed request envelope for
        /// the app command, and adds Application, Command and Version lines to the forwarded
        /// headers. The command and guid come from the operation arguments.
        /// </summary>
        public string validateID_lvl01(String comando, String guid)
        {
            string body = "";
            string origin_url = "";
            string headers = "";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "*");
            try {
                MessageProperties prop = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                this.ipAddress = endpoint.Address;

                // We can get more info from the request message properties.
                HttpRequestMessageProperty requestProperties = prop[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (requestProperties != null)
                {
                    hostName = requestProperties.Headers[System.Net.HttpRequestHeader.Host];
                }

                // Message.ToString gives the message's XML text. JavaScriptStringEncode escapes
                // quotes, backslashes and control characters so that text can sit inside the
                // custom string.
                body = OperationContext.Current.RequestContext.RequestMessage.ToString();
                body = HttpUtility.JavaScriptStringEncode(body);

                headers = WebOperationContext.Current.IncomingRequest.Headers.ToString();

                origin_url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri != null ? WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString : "";
                var origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Origin"].ToString() : "";


                String sessionOut;             
                string application = "VIDNOTIFICATION";
                string version = "10";

                // The extra lines are appended after the collection text in the same Name: value
                // CRLF form.
                headers = headers + "Application: " + application + "\r\n";
                headers = headers + "Command: " + comando + "\r\n";
                headers = headers + "Version: " + version + "\r\n";

                // Every caller-supplied value is escaped with JavaScriptStringEncode; application
                // is written as a string and version as a bare number.
                string cuerpo = "";
                cuerpo += "{";
                cuerpo += "\"request\": {";
                cuerpo += "\"parameters\": {";
                cuerpo = cuerpo + "\"command\": \"" + HttpUtility.JavaScriptStringEncode(comando) + "\",";
                cuerpo = cuerpo + "\"application\": \"" + application + "\",";
                cuerpo = cuerpo + "\"version\": " + version + ",";
                cuerpo = cuerpo + "\"custom\": \"" + body + "\",";
                cuerpo = cuerpo + "\"guid\": \"" + HttpUtility.JavaScriptStringEncode(guid) + "\",";
                cuerpo = cuerpo + "\"url\": \"" + HttpUtility.JavaScriptStringEncode(origin_url) + "\"";
                cuerpo += "}";
                cuerpo += "}";
                cuerpo += "}";

                string sesion_w = this.SessionToString();
                string application_call = "app";
                string response = SigridWebdll(origin, application_call, cuerpo, sesion_w, headers, true, out sessionOut);
                if (!string.IsNullOrEmpty(sessionOut))
                {
                    if (sessionOut.StartsWith(Redireccion))
                        response = sessionOut.Substring(Redireccion.Length);
                }

                return response;
            }
            catch (Exception e)
            {
                StringBuilder message = new StringBuilder();
                message.Append("APP -: " + e.Message);
                return "{\"Response\":{\"code\":3,\"text\":\"Error interno C#. " + message.ToString() + "\",\"version\":10}}";
            }
        }

        /// <summary>
        /// Same reload, call, free and collect cycle as app, wrapped around validateID_lvl01.
        /// </summary>
        public Stream validateId(String cmd, String guid)
        {
            this.loadCppBinary();
            Stream respuesta = StreamFromString(this.validateID_lvl01(cmd, guid));

            if (this.hmodule != IntPtr.Zero)
            {
                ServicioWeb.FreeLibrary(this.hmodule);
            }
            this.hmodule = IntPtr.Zero;
            collect();

            return respuesta;
        }


        private void SaveFile(string filePath, byte[] fileContents)
        {

            //Previene guardar scripts que el servidor ejecute
            String extension = Path.GetExtension(filePath.TrimEnd('.', ' ')).ToLower();
            // Trailing dots and spaces are removed before the extension is taken, so a name such
            // as run.aspx. is seen as .aspx. A listed extension is skipped silently, with no file
            // created.
            if (Array.IndexOf(Ejecutables, extension) < 0)
            {
                using (FileStream outStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Contents are written only when smaller than 1024*1024*100 = 104,857,600
                    // bytes. The file is created or truncated before this check, so larger
                    // contents leave an empty file.
                    if (fileContents.Length < (1024 * 1024 * 100))
                    {
                        outStream.Write(fileContents, 0, fileContents.Length);
                        outStream.Close();
                    }
                }
            }

        }

        public void Options()
        {
            // A missing Referer splits "" into one empty part, which fails the length check.
            String[] partesReferer = WebOperationContext.Current.IncomingRequest.Headers["Referer"] != null ? WebOperationContext.Current.IncomingRequest.Headers["Referer"].ToString().Split('/') : "".Split('/');
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Cache-Control", "no-cache");
            if (partesReferer.Length >= 3)
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", partesReferer[0] + "//" + partesReferer[2]);
            }
            else
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            }
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "*");
            // Max-Age is in seconds and tells the browser how long it may reuse this preflight
            // answer.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Max-Age", "1728000");
        }


        // <summary>
        // Clase encargada de hacer el análisis de un multipar form
        // </summary>
        public class MultipartParser
        {
            /// <summary>
            /// Parses a multipart/form-data body held fully in memory. Files gets each part that
            /// has both a Content-Type line and a filename, and Params gets the named fields as
            /// key=value pairs joined by &amp;.
            /// </summary>
            public List<FileData> Files = new List<FileData>();

            /// <summary>
            /// UTF-8 is used for the boundary bytes, file names and field text unless the second
            /// constructor supplies another encoding.
            /// </summary>
            public MultipartParser(Stream stream, string[] claves)
            {
                this.Files = new List<FileData>();
                this.Parse(stream, Encoding.UTF8, claves);
            }

            public MultipartParser(Stream stream, Encoding encoding, string[] claves)
            {
                this.Files = new List<FileData>();
                this.Parse(stream, encoding, claves);
            }

            public bool Success { get; private set; }
            public string Params { get; private set; }

            /// <summary>
            /// Reads the whole stream and takes the first line as the boundary. It then pairs the
            /// n-th Content-Type header with the n-th filename and cuts out each file's bytes up to
            /// the next CRLF plus boundary.
            /// </summary>
            private void Parse(Stream stream, Encoding encoding, string[] claves)
            {
                this.Success = false;

                // Read the stream into a byte array
                byte[] data = ToByteArray(stream);

                //Miramos si empieza con --bcaebe1f
                String str_inicio = System.Text.Encoding.Default.GetString(data);
                // Encoding.Default is the system ANSI code page. The string indexes from this
                // decoding are used directly as byte offsets into data, which holds when that code
                // page maps one byte to one character. A body with no CRLF is left unparsed, with
                // Success false.
                int params_ini = str_inicio.IndexOf("\r\n");
                if (params_ini < 0)
                    return;
                // The boundary line, for example --B; each later part boundary repeats it after a
                // CRLF.
                String limite = str_inicio.Substring(0, params_ini);
                
                // Look for Content-Type
                Regex content_type = new Regex(@"(?<=Content\-Type:)(.*?)(?=\r\n\r\n)");

                // Look for filename
                Regex filename = new Regex(@"(?<=filename\=\" + "\")(.*?)(?=\")");

                // Did we find the required values?
                for (Match tipo = content_type.Match(str_inicio), fich = filename.Match(str_inicio); tipo.Success && fich.Success; fich = fich.NextMatch(), tipo = tipo.NextMatch())
                {
                    //Valor de parámetro "filename"
                    string nomFich =  encoding.GetString(Encoding.Default.GetBytes(fich.Value.Trim()));
                    
                    // Get the start & end indexes of the file contents
                    int startIndex = tipo.Index + tipo.Length + "\r\n\r\n".Length;

                    // Contents run from just after the blank line ending the Content-Type header
                    // to the CRLF before the next boundary. If the header ends at offset 100 and
                    // the delimiter starts at 150, fileData holds bytes 104 to 149, 46 bytes.
                    byte[] delimiter = encoding.GetBytes("\r\n" + limite);
                    int contentEndIndex = this.IndexOf(data, delimiter, startIndex);
                    int tam = contentEndIndex - startIndex;
                    byte[] fileData = new byte[tam];
                    System.Buffer.BlockCopy(data, startIndex, fileData, 0, tam);
                    // The file name was read through the ANSI decoding, so it is turned back into
                    // bytes and decoded with the chosen encoding to recover names sent in UTF-8.
                    Files.Add(new FileData(nomFich, fileData));
                    this.Success = true;
                }

                // Form fields are collected after the files, whether or not any file part was
                // found.
                ParseKeys(data, encoding);
            }

            /// <summary>
            /// Finds every name="..." preceded by whitespace, so filename="..." is not matched, and
            /// skips the field upfile. The value is the first line after the next blank line. A
            /// part named token with value abc adds token=abc, and a second field x=1 gives
            /// token=abc&amp;x=1.
            /// </summary>
            private void ParseKeys(byte[] data, Encoding encoding)
            {
                string response = encoding.GetString(data);
                Regex key = new Regex(@"(?<=\sname\=\" + "\")(.*?)(?=\")", RegexOptions.IgnoreCase);
                for (Match m = key.Match(response); m.Success; m = m.NextMatch())
                {
                    string clave = m.Value.Trim();

                    if (m.Success && (!string.IsNullOrEmpty(m.Value)) && !clave.Equals("upfile"))
                    {
                        // The +1 steps past the closing quote of the name.
                        string valor_name = response.Substring(m.Index + m.Length + 1);
                        Regex value = new Regex(@"\r\n\r\n(.*?)(?=\r\n)");
                        Match m2 = value.Match(valor_name);
                        if (m2.Success && (!string.IsNullOrEmpty(m2.Value)))
                        {
                            if (!string.IsNullOrEmpty(this.Params))
                                this.Params = this.Params + "&";
                            this.Params = this.Params + clave + "=" + m2.Value.Trim();
                        }
                    }
                }

            }

            /// <summary>
            /// Byte search for searchFor from startIndex, returning the first match position or -1.
            /// On a mismatch it restarts at the next occurrence of the first byte from
            /// startPos+index. Searching ab in aab matches a at 0, fails at 1, restarts at 1 and
            /// returns 1.
            /// </summary>
            private int IndexOf(byte[] searchWithin, byte[] searchFor, int startIndex)
            {
                int index = 0;
                int startPos = Array.IndexOf(searchWithin, searchFor[0], startIndex);

                if (startPos != -1)
                {
                    while ((startPos + index) < searchWithin.Length)
                    {
                        if (searchWithin[startPos + index] == searchFor[index])
                        {
                            index++;
                            if (index == searchFor.Length)
                            {
                                return startPos;
                            }
                        }
                        else
                        {
                            startPos = Array.IndexOf<byte>(searchWithin, searchFor[0], startPos + index);
                            if (startPos == -1)
                            {
                                return -1;
                            }
                            index = 0;
                        }
                    }
                }

                return -1;
            }

            private byte[] ToByteArray(Stream stream)
            {
                //Reading bytes from file to byte array
                byte[] buffer = new byte[32768];
                // Copies the stream in 32,768-byte chunks until Read returns 0, so the whole
                // request body is held in memory.
                int read;
                using (MemoryStream ms = new MemoryStream())
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Name and raw bytes of one uploaded file.
            /// </summary>
            public class FileData
            {
                public string FileName;
                public byte[] FileContents;

                public FileData(string fn, byte[] fc)
                {
                    this.FileName = fn;
                    this.FileContents = fc;
                }
            }
        }

        /// <summary>
        /// Same parsing as MultipartParser; only ParseKeys differs, producing Params as
        /// comma-separated JSON members ready to splice into an object.
        /// </summary>
        public class JsonMultipartParser
        {
            public List<FileData> Files = new List<FileData>();

            public JsonMultipartParser(Stream stream, string[] claves)
            {
                this.Files = new List<FileData>();
                this.Parse(stream, Encoding.UTF8, claves);
            }

            public JsonMultipartParser(Stream stream, Encoding encoding, string[] claves)
            {
                this.Files = new List<FileData>();
                this.Parse(stream, encoding, claves);
            }

            public bool Success { get; private set; }
            public string Params { get; private set; }

            private void Parse(Stream stream, Encoding encoding, string[] claves)
            {
                this.Success = false;

                // Read the stream into a byte array
                byte[] data = ToByteArray(stream);

                //Miramos si empieza con --bcaebe1f
                String str_inicio = System.Text.Encoding.Default.GetString(data);
                int params_ini = str_inicio.IndexOf("\r\n");
                if (params_ini < 0)
                    return;
                String limite = str_inicio.Substring(0, params_ini);

                // Look for Content-Type
                Regex content_type = new Regex(@"(?<=Content\-Type:)(.*?)(?=\r\n\r\n)");

                // Look for filename
                Regex filename = new Regex(@"(?<=filename\=\" + "\")(.*?)(?=\")");

                // Did we find the required values?
                for (Match tipo = content_type.Match(str_inicio), fich = filename.Match(str_inicio); tipo.Success && fich.Success; fich = fich.NextMatch(), tipo = tipo.NextMatch())
                {
                    //Valor de parámetro "filename"
                    string nomFich = encoding.GetString(Encoding.Default.GetBytes(fich.Value.Trim()));

                    // Get the start & end indexes of the file contents
                    int startIndex = tipo.Index + tipo.Length + "\r\n\r\n".Length;

                    byte[] delimiter = encoding.GetBytes("\r\n" + limite);
                    int contentEndIndex = this.IndexOf(data, delimiter, startIndex);
                    int tam = contentEndIndex - startIndex;
                    byte[] fileData = new byte[tam];
                    System.Buffer.BlockCopy(data, startIndex, fileData, 0, tam);
                    Files.Add(new FileData(nomFich, fileData));
                    this.Success = true;
                }

                ParseKeys(data, encoding);
            }

            private void ParseKeys(byte[] data, Encoding encoding)
            {
                string response = encoding.GetString(data);
                Regex key = new Regex(@"(?<=\sname\=\" + "\")(.*?)(?=\")", RegexOptions.IgnoreCase);
                for (Match m = key.Match(response); m.Success; m = m.NextMatch())
                {
                    string clave = m.Value.Trim();

                    if (m.Success && (!string.IsNullOrEmpty(m.Value)) && !clave.Equals("upfile"))
                    {
                        string valor_name = response.Substring(m.Index + m.Length + 1);
                        Regex value = new Regex(@"\r\n\r\n(.*?)(?=\r\n)");
                        Match m2 = value.Match(valor_name);
                        if (m2.Success && (!string.IsNullOrEmpty(m2.Value)))
                        {
                            if (!string.IsNullOrEmpty(this.Params))
                                this.Params = this.Params + ",";
                            // Key and value are both escaped with JavaScriptStringEncode and
                            // quoted, so fields token=abc and typeId=2 give
                            // "token":"abc","typeId":"2"; values stay strings even when numeric.
                            this.Params = this.Params + '"' + HttpUtility.JavaScriptStringEncode(clave) + '"' + ":" + '"' + HttpUtility.JavaScriptStringEncode(m2.Value.Trim()) + '"';
                        }
                    }
                }
            }

            private int IndexOf(byte[] searchWithin, byte[] searchFor, int startIndex)
            {
                int index = 0;
                int startPos = Array.IndexOf(searchWithin, searchFor[0], startIndex);
                if (startPos != -1)
                {
                    while ((startPos + index) < searchWithin.Length)
                    {
                        if (searchWithin[startPos + index] == searchFor[index])
                        {
                            index++;
                            if (index == searchFor.Length)
                            {
                                return startPos;
                            }
                        }
                        else
                        {
                            startPos = Array.IndexOf<byte>(searchWithin, searchFor[0], startPos + index);
                            if (startPos == -1)
                            {
                                return -1;
                            }
                            index = 0;
                        }
                    }
                }
                return -1;
            }

            private byte[] ToByteArray(Stream stream)
            {
                //Reading bytes from file to byte array
                byte[] buffer = new byte[32768];
                int read;
                using (MemoryStream ms = new MemoryStream())
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }

            public class FileData
            {
                public string FileName;
                public byte[] FileContents;

                public FileData(string fn, byte[] fc)
                {
                    this.FileName = fn;
                    this.FileContents = fc;
                }
            }
        }

        /// <summary>
        /// Forces a full garbage collection and, when the managed heap shrank, calls
        /// RemoveMemoryPressure with the freed byte count. It returns true only when one of these
        /// steps throws, and each caller ignores the result.
        /// </summary>
        private bool collect() {
            try {
                long mem_usada = GC.GetTotalMemory(false);
                GC.Collect();
                long mem_restante = GC.GetTotalMemory(false);
                long mem_liberada = mem_usada - mem_restante;
                if(mem_liberada > 0)
                    GC.RemoveMemoryPressure(mem_liberada);
            } catch (System.Exception) {
                return true;
            }
            return false;
        }
    }
}
