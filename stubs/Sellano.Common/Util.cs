// Stands in for the maker's Sellano.Common library (small helpers: logging text, errors, XML, config data, HTTP).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;

namespace Sellano.Common
{
    public static class LogHelper
    {
        // The name of the method that calls this one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LogMethod()
        {
            var method = new StackFrame(1).GetMethod();
            return method == null ? "?" : method.Name;
        }

        public static string LogMethod(string methodName)
        {
            return methodName;
        }

        // The caller's source file and line, e.g. "(Monitor.cs:251)"; the method when there are no symbols.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LogLine()
        {
            var frame = new StackFrame(1, true);
            var file = frame.GetFileName();
            if (!string.IsNullOrEmpty(file))
                return string.Format("({0}:{1})", Path.GetFileName(file.Replace('\\', '/')), frame.GetFileLineNumber());
            var method = frame.GetMethod();
            return method == null ? "(?)" : string.Format("({0}.{1})", method.DeclaringType == null ? "" : method.DeclaringType.Name, method.Name);
        }
    }

    public class FatalException : Exception
    {
        public FatalException(string message) : base(message) { }
        // The message carries the cause's, so a caller that shows or matches it sees why.
        public FatalException(string message, Exception innerException)
            : base(innerException == null ? message : message + ": " + innerException.Message, innerException) { }
    }

    public static class XmlSerializerUtil
    {
        public static string Serialize(object value)
        {
            var serializer = new XmlSerializer(value.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public static class ConfigUtil
    {
        public static void AddToHash(Dictionary<string, string> hash, string key, string value)
        {
            hash[key] = value;
        }
    }

    public static class StringDataUtil
    {
        // "k1=v1;k2=v2"
        public static string ComposeData(Dictionary<string, string> data)
        {
            return string.Join(";", data.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public static class WorkerMiscInfo
    {
        public static Dictionary<string, string> Get()
        {
            return new Dictionary<string, string>
            {
                { "os", Environment.OSVersion.ToString() },
                { "runtime", Environment.Version.ToString() },
                { "processors", Environment.ProcessorCount.ToString() },
                { "machine", Environment.MachineName }
            };
        }
    }

    public class HttpInterface
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool SelfSignCertificate { get; set; }
        public string ContentType { get; set; }

        // Posts the body (UTF-8) and returns the response body; a failing status throws WebException.
        public string Post(string url, string body, Dictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            if (ContentType != null) request.ContentType = ContentType;
            if (Username != null)
            {
                request.Credentials = new NetworkCredential(Username, Password);
                request.PreAuthenticate = PreAuthenticate;
                if (PreAuthenticate)
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " +
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
            }
            if (SelfSignCertificate) request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            if (headers != null)
                foreach (var header in headers) request.Headers[header.Key] = header.Value;

            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
