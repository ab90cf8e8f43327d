/*
 * Unpacks WebView2 components embedded in the executable into a per-user runtime folder, then
 * either reports the installed WebView2 version or opens the main window. Main first calls Extract
 * for each component, then registers an assembly resolver and a native DLL search directory that
 * both point at that folder. Only after that does it branch to SelfTest or Run. Any failure ends
 * in the catch block: self-test runs print a marker line and set exit code 1, and normal runs show
 * a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class Program
{
    internal const string ClientVersion = "0.32.0-beta.22";
    internal static string StartUrl = "https://lorvitor-rpg.example";
    internal const string Home = "https://lorvitor-rpg.example";
    internal static string RuntimeDirectory;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // The folder lives under the user's local application data, and its name is fixed
            // here. Files already in it are checked by Extract against the embedded copies rather
            // than overwritten.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvitor", "runtime-0.31.0-4314");
            Directory.CreateDirectory(dir);
            Extract("Microsoft.Web.WebView2.Core.dll", dir);
            Extract("Microsoft.Web.WebView2.WinForms.dll", dir);
            Extract("WebView2Loader.dll", dir);
            Extract("LICENSE-WebView2.txt", dir);
            Extract("NOTICE-WebView2.txt", dir);
            RuntimeDirectory = dir;
            // The handler answers only for the two managed WebView2 assemblies and loads them from
            // the runtime folder. It returns null for any other name, so other assemblies resolve
            // normally.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                string name = new AssemblyName(e.Name).Name;
                if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
                return Assembly.LoadFrom(Path.Combine(RuntimeDirectory, name + ".dll"));
            };
            // This adds the folder to the native DLL search path so that WebView2Loader.dll can be
            // found. A false return from the Win32 call is turned into an exception handled by the
            // catch below.
            if (!SetDllDirectory(dir)) throw new InvalidOperationException("Não foi possível carregar o componente de navegação.");

            // Self-test is recognised only as the first argument. The --local flag may appear
            // anywhere and changes StartUrl to a loopback address before the window is created.
            if (args.Length > 0 && args[0] == "--self-test")
            {
                SelfTest();
                return;
            }
            if (Array.IndexOf(args, "--local") >= 0)
            {
                StartUrl = "http://127.0.0.1:4387";
            }
            Run();
        }
        catch (Exception ex)
        {
            // Here --self-test is matched at any position in the arguments.
            if (Array.IndexOf(args, "--self-test") >= 0)
            {
                Console.Error.WriteLine("LORVITOR_SELF_TEST_FAILED: " + ex.Message);
                Environment.ExitCode = 1;
                return;
            }
            MessageBox.Show(
                "Não foi possível iniciar o Lorvitor.\n\n" + ex.Message + "\n\nVocê também pode abrir: " + Home,
                "Lorvitor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Copies the embedded resource "Lorvitor." + name into directory, or verifies an earlier copy
    /// byte-for-byte via SHA-256.
    /// </summary>
    private static void Extract(string name, string directory)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorvitor." + name))
        {
            if (stream == null) throw new FileNotFoundException("Componente ausente: " + name);
            byte[] expected;
            using (MemoryStream buffer = new MemoryStream())
            {
                // The whole resource is buffered, since its bytes are both hashed and written out.
                stream.CopyTo(buffer);
                expected = buffer.ToArray();
            }
            string output = Path.Combine(directory, name);
            using (SHA256 hasher = SHA256.Create())
            {
                // An existing file is accepted only if its SHA-256 hash equals that of the
                // embedded bytes. A mismatch throws, and a match returns without rewriting the
                // file.
                if (File.Exists(output))
                {
                    byte[] existing = hasher.ComputeHash(File.ReadAllBytes(output));
                    byte[] wanted = hasher.ComputeHash(expected);
                    if (Convert.ToBase64String(existing) != Convert.ToBase64String(wanted))
                    {
                        throw new InvalidDataException("O componente local foi modificado: " + name + ". Exclua apenas a pasta runtime do Lorvitor e inicie novamente.");
                    }
                    return;
                }
            }
            // FileMode.CreateNew throws if the file already exists, so an existing file is never
            // overwritten.
            using (FileStream outputStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
            {
                outputStream.Write(expected, 0, expected.Length);
            }
        }
    }

    private static void SelfTest()
    {
        // Passing null for both arguments asks for the default installed runtime. An empty result
        // is treated as a missing runtime.
        string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        if (string.IsNullOrEmpty(version)) throw new InvalidOperationException("WebView2 Runtime não encontrado.");
        Console.WriteLine("LORVITOR_SELF_TEST_OK | WebView2=" + version);
    }

    private static void Run()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LorvitorWindow());
    }
}
