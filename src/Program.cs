/*
 * Starts the toolkit by first letting the updater consume the command-line arguments, then
 * unpacking embedded resources into a data folder and opening the main window. Materialize copies
 * each resource to disk only when the existing file differs. Main must write the WebView2
 * assemblies, load the native loader and register Resolve before OpenWindow runs, because the
 * window depends on those assemblies. Any failure along that path ends in one error message box.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalleVan.Live
{
    internal static class Program
    {
        internal const string Title = "Toolkit RalleVan";
        private const string CoreDll = "Microsoft.Web.WebView2.Core";
        private const string FormsDll = "Microsoft.Web.WebView2.WinForms";
        private static string components;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr reserved, uint flags);

        [STAThread]
        private static void Main(string[] args)
        {
            // If the updater handled the arguments, the program exits before touching the data
            // folder.
            if (ToolkitUpdater.TryHandleArguments(args)) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                const string Edition = "ToolkitCompleto";
                string requested = Environment.GetEnvironmentVariable("RALLEVAN_DATA_DIR");
                // A non-blank RALLEVAN_DATA_DIR overrides the per-user local application data
                // folder and is made absolute.
                string data = string.IsNullOrWhiteSpace(requested) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalleVan", Edition) : Path.GetFullPath(requested);
                components = Path.Combine(data, "WebView2-1.0.2365.46-x64");
                // The folder name includes the assembly version, so each build unpacks its own
                // interface copy.
                string web = Path.Combine(data, "Interface-" + typeof(Program).Assembly.GetName().Version);
                Materialize(components, CoreDll + ".dll");
                Materialize(components, FormsDll + ".dll");
                string loader = Materialize(components, "WebView2Loader.dll");
                Materialize(web, "app.html");
                // A zero handle means loading failed, and the Win32 error is rethrown so the catch
                // below reports it.
                if (LoadLibraryEx(loader, IntPtr.Zero, 0x1100) == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Registered only after the assemblies exist on disk, since Resolve loads them
                // from the components folder set above.
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                OpenWindow(data, web);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível iniciar o Toolkit RalleVan.\n\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string simple = new AssemblyName(args.Name).Name;
            // Returning null for any other assembly leaves normal resolution failure unchanged.
            return simple != CoreDll && simple != FormsDll ? null : Assembly.LoadFrom(Path.Combine(components, simple + ".dll"));
        }
        /// <summary>
        /// A missing resource throws with its name instead of returning null.
        /// </summary>
        internal static Stream Resource(string name) => typeof(Program).Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("Falta um recurso do programa: " + name);
        private static string Materialize(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            byte[] bytes;
            using (Stream s = Resource(name), m = new MemoryStream()) { s.CopyTo(m); bytes = ((MemoryStream)m).ToArray(); }
            string target = Path.Combine(folder, name);
            Func<bool> same = () => File.Exists(target)
                && new FileInfo(target).Length == bytes.Length
                && File.ReadAllBytes(target).SequenceEqual(bytes);
            // An identical existing file is left untouched, so unchanged DLLs are never rewritten.
            if (same()) return target;
            // Writing to a temporary file and then replacing means the target is never left
            // half-written.
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, bytes);
                try
                {
                    if (File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                }
                catch (IOException) { if (!same()) throw; }
                return target;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Keeping this out of Main means LiveWindow and its WebView2 references are resolved only
        /// after Resolve is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenWindow(string data, string web)
        {
            using (LiveWindow window = new LiveWindow(data, web)) Application.Run(window);
        }
    }
}
