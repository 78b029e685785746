// A stand-in for the license server, which cannot be had here. It answers the library's check
// and activate requests in the format README gives, and always refuses: a product it serves is
// "trial expired", any other is unknown, and no key is ever activated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolsaTor.LicenseServer
{
    internal static class Program
    {
        /// <summary>
        /// Options: --port N (8750), --products A,B (DEMO), --latest VERSION, --download URL.
        /// </summary>
        private static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "--port", "8750" },
                { "--products", "DEMO" },
                { "--latest", null },
                { "--download", null }
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]))
                {
                    Console.Error.WriteLine("Unknown option " + args[i] + "; use --port, --products, --latest, --download.");
                    Environment.Exit(2);
                }
                options[args[i]] = args[i + 1];
            }
            HashSet<string> products = new HashSet<string>(options["--products"].Split(','));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + options["--port"] + "/");
            listener.Start();
            Console.WriteLine("License server stand-in on http://localhost:" + options["--port"]
                + "/ serving " + string.Join(", ", products));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Request request = Read<Request>(context.Request.InputStream);
                    object answer;
                    string said;
                    if (request.Action == "activate")
                    {
                        answer = new ActivationAnswer
                        {
                            Success = false,
                            Message = "This license server is a stand-in and activates no keys."
                        };
                        said = "refused";
                    }
                    else if (request.Action == "check" && products.Contains(request.ProductCode ?? string.Empty))
                    {
                        answer = new CheckAnswer
                        {
                            State = "TrialExpired",
                            LatestVersion = options["--latest"],
                            DownloadUrl = options["--download"],
                            Detail = "This license server is a stand-in and grants no license."
                        };
                        said = "TrialExpired";
                    }
                    else if (request.Action == "check")
                    {
                        answer = new CheckAnswer { State = "UnknownProduct" };
                        said = "UnknownProduct";
                    }
                    else
                    {
                        throw new SerializationException("no such action: " + request.Action);
                    }

                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + request.Action + " "
                        + request.ProductCode + " -> " + said);
                    context.Response.ContentType = "application/json";
                    new DataContractJsonSerializer(answer.GetType()).WriteObject(context.Response.OutputStream, answer);
                }
                catch (SerializationException e)
                {
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " bad request: " + e.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private static T Read<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    [DataContract]
    internal sealed class Request
    {
        [DataMember(Name = "action")] public string Action { get; set; }
        [DataMember(Name = "productCode")] public string ProductCode { get; set; }
    }

    [DataContract]
    internal sealed class CheckAnswer
    {
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "trialDaysRemaining")] public int TrialDaysRemaining { get; set; }
        [DataMember(Name = "latestVersion")] public string LatestVersion { get; set; }
        [DataMember(Name = "downloadUrl")] public string DownloadUrl { get; set; }
        [DataMember(Name = "versionNotLicensed")] public bool VersionNotLicensed { get; set; }
        [DataMember(Name = "detail")] public string Detail { get; set; }
    }

    [DataContract]
    internal sealed class ActivationAnswer
    {
        [DataMember(Name = "success")] public bool Success { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }
}
