using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BelteVel {
    public delegate string SetupPost(string path, string body);

    public sealed class SignedInAccount {
        public string ApiKey;
        public string Account;
    }

    public static class ChatGptConnection {
        internal static string Service {
            get {
                string url = Environment.GetEnvironmentVariable("VIDEO_UNDERSTANDING_URL");
                return (string.IsNullOrEmpty(url) ? "https://video.midatec.ai" : url).TrimEnd('/');
            }
        }

        public static string Post(string path, string body) {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try { return client.UploadString(Service + path, body); }
                catch (WebException ex) {
                    if (ex.Response == null) throw;
                    string reply;
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) { reply = reader.ReadToEnd(); }
                    string error = null;
                    try { error = (string)JObject.Parse(reply)["error"]; } catch (Exception) { }
                    throw new InvalidOperationException(error ?? ex.Message, ex);
                }
            }
        }
    }

    public static class AccountSetup {
        internal const string Variable = "VIDEO_UNDERSTANDING_API_KEY";

        private static string CredentialPath(string home) { return Path.Combine(home, ".midatec", "credentials.json"); }

        public static string ExistingKey(string home, string processValue, string userValue) {
            if (!string.IsNullOrEmpty(processValue)) return processValue;
            if (!string.IsNullOrEmpty(userValue)) return userValue;
            string path = CredentialPath(home);
            if (!File.Exists(path)) return null;
            string key = (string)JObject.Parse(File.ReadAllText(path))["api_key"];
            return string.IsNullOrEmpty(key) ? null : key;
        }

        public static void SaveEnvironment(string key) {
            Environment.SetEnvironmentVariable(Variable, key, EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable(Variable, key);
        }

        public static void SaveCredential(string home, SignedInAccount account, DateTime savedAt) {
            string path = CredentialPath(home);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            JObject credential = new JObject(new JProperty("api_key", account.ApiKey), new JProperty("account", account.Account), new JProperty("saved_at", savedAt.ToString("o")));
            File.WriteAllText(path, credential.ToString());
        }

        public static SignedInAccount SignIn(SetupPost post, Action<string> open, Func<bool> cancelled, Func<DateTime> now, Action<int> sleep) {
            JObject session = JObject.Parse(post("/v1/installer/sign-in", "{}"));
            string id = (string)session["session"];
            DateTime expires = now().AddSeconds((int)session["expires_in"]);
            int interval = (int)session["interval"] * 1000;
            open((string)session["url"]);
            string poll = new JObject(new JProperty("session", id)).ToString();
            while (true) {
                if (cancelled()) throw new OperationCanceledException("Sign-in was cancelled.");
                if (now() > expires) throw new TimeoutException("Sign-in expired.");
                sleep(interval);
                JObject reply = JObject.Parse(post("/v1/installer/sign-in/poll", poll));
                if ((string)reply["status"] == "done") return new SignedInAccount { ApiKey = (string)reply["api_key"], Account = (string)reply["account"] };
            }
        }
    }
}
