// Stand-in for the reporting host's helpers: JSON (handed on to Newtonsoft.Json), argument
// guards and the logger, which writes to the error output.
namespace DevExpress.XtraReports.Web.Native.ClientControls {
    using System.IO;
    using System.Text;
    using Newtonsoft.Json;

    public static class JsonSerializer {
        public static string Stringify(object value) {
            return JsonConvert.SerializeObject(value);
        }
    }

    public static class ActionHelper {
        public static T Read<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static void Write(object value, Stream destination) {
            using(var writer = new StreamWriter(destination, new UTF8Encoding(false), 1024, true)) {
                writer.Write(JsonSerializer.Stringify(value));
            }
        }
    }
}

namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services {
    using System.IO;
    using System.Text;
    using DevExpress.XtraReports.Web.Native.ClientControls;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;

    public static class DocumentStorage {
        public static DocumentMetadata MetaFromStream(string id, Stream metadataStream) {
            using(var reader = new StreamReader(metadataStream, Encoding.UTF8, false, 1024, true)) {
                return ActionHelper.Read<DocumentMetadata>(reader.ReadToEnd());
            }
        }
    }
}

namespace DevExpress.Utils {
    using System;

    public static class Guard {
        public static void ArgumentNotNull(object value, string name) {
            if(value == null) {
                throw new ArgumentNullException(name);
            }
        }

        public static void ArgumentIsNotNullOrEmpty(string value, string name) {
            ArgumentNotNull(value, name);
            if(value.Length == 0) {
                throw new ArgumentException("The value cannot be empty.", name);
            }
        }
    }
}

namespace DevExpress.XtraReports.Web.ClientControls {
    using System;

    public class LoggerService {
        public void Info(string message) {
            Console.Error.WriteLine("Info: " + message);
        }

        public void Error(Exception exception, string message) {
            Console.Error.WriteLine("Error: " + message + Environment.NewLine + exception);
        }
    }
}

namespace DevExpress.XtraReports.Web.Native.ClientControls.Services {
    using DevExpress.XtraReports.Web.ClientControls;

    public static class DefaultLoggerService {
        static readonly LoggerService loggerInstance = new LoggerService();

        public static LoggerService LoggerInstance {
            get { return loggerInstance; }
        }
    }
}
