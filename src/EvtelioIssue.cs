/*
 * Sends an issue report on a background task, posting the scope, the message, a generated device
 * report and a salted token to an endpoint read from preferences.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using Android.OS;
using System.Threading.Tasks;

namespace Evtelio
{
    public class EvtelioIssue
    {
        public static void Submit(Android.Content.Context context, string scope, string message)
        {
            Task.Factory.StartNew(() =>
            {
                string issueURI = MainActivity.Defaults.GetString("issueUrl", "https://issues.example/api/issue/");
                string key = MainActivity.Defaults.GetString("issueKey", "YOUR_API_KEY");
                int version = 1;

                Random random = new Random();
                string buffer1 = ZTHashes.SHA1GetHashString(random.Next(133, 977777777).ToString());
                string buffer2 = ZTHashes.SHA1GetHashString(random.Next(133, 977777777).ToString());
                // The salt is cut from two hashes of random numbers and lowercased; its length is
                // from 33 to 76 characters, since Next excludes its upper bound.
                string salt = (buffer1 + buffer2).Substring(0, random.Next(0x21, 0x4D)).ToLower();
                
                string sdkVersion = Build.VERSION.Sdk;
                // The token is the lowercased hash of the SDK level, the key, the version and the
                // salt, followed by the salt itself.
                string token = (ZTHashes.SHA1GetHashString(sdkVersion + key + version.ToString() + salt).ToLower()) + salt;

                NameValueCollection data = new NameValueCollection();
                data.Add("__token", token);
                data.Add("__sdk", sdkVersion);
                data.Add("__version", version.ToString());
                data.Add("scope", scope);
                data.Add("message", message);
                data.Add("report", CSReport.Generate(context));

                // Network errors are swallowed, so the caller never learns whether the report was
                // sent.
                try {
                    WebClient wc = new WebClient();
                    wc.UploadValues(issueURI, data);
                }
                catch { }
            });
        }
    }
}
