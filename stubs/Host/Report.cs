// Stand-in for the host's report engine: a report's whole layout is its Name, and its printing
// system only holds services.
namespace DevExpress.XtraReports.UI {
    using System.ComponentModel.Design;
    using System.IO;
    using System.Text;

    public class PrintingSystem : ServiceContainer {
    }

    public class XtraReport {
        PrintingSystem printingSystem;

        public string Name { get; set; }

        public PrintingSystem PrintingSystem {
            get {
                if(printingSystem == null) {
                    printingSystem = new PrintingSystem();
                }
                return printingSystem;
            }
        }

        /// <summary>
        /// Ignores throwOnError and writes only Name, where the library's SaveLayout serializes the
        /// report's full layout.
        /// </summary>
        public void SaveLayout(Stream stream, bool throwOnError) {
            using(var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true)) {
                writer.Write(Name);
            }
        }

        public static XtraReport FromStream(Stream stream, bool loadState) {
            using(var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true)) {
                return new XtraReport { Name = reader.ReadToEnd() };
            }
        }
    }
}
