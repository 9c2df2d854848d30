/*
 * Signs in against the site's API and keeps the returned token and display name in static fields,
 * saving them to a file encrypted for the current Windows user. Load restores that state at
 * start-up, and Check then uses the token. LogIn posts credentials and saves the result. Check
 * asks the site who the token belongs to, and LogOut clears both the fields and the file. Post and
 * Err are the shared request and error-message helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DorleLia
{
    // The site account. The launcher signs in, keeps the token encrypted for the current user,
    // and the game window hands it to the site's pages.
    public static class Account
    {
        public static string Api = "https://dorlelia.com";
        public static string Name, Token;
        static string AccountFile { get { return Path.Combine(Lib.Root, "account.dat"); } }

        public static void Load()
        {
            try
            {
                // A missing file, one written by another Windows user, or a missing key all end in
                // the catch, which leaves the account signed out.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(AccountFile), null, DataProtectionScope.CurrentUser);
                var d = Json.Ser.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes));
                Token = d["token"]; Name = d["name"];
            }
            catch { Name = null; Token = null; }
        }

        static void Save()
        {
            Directory.CreateDirectory(Lib.Root);
            string json = Json.Ser.Serialize(new Dictionary<string, string> { { "token", Token }, { "name", Name } });
            File.WriteAllBytes(AccountFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// With json null this is a GET through DownloadString; otherwise UploadString sends the
        /// body as a POST.
        /// </summary>
        static string Post(string path, string json, string token = null)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers[HttpRequestHeader.UserAgent] = "DorleLia/" + App.Version;
                if (token != null) wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                return json == null ? wc.DownloadString(Api + path) : wc.UploadString(Api + path, json);
            }
        }

        static string Err(WebException e)
        {
            try
            {
                // e.Response is null when no reply arrived, so this throws into the catch. A reply
                // without an "error" field also falls through to the generic message.
                using (var sr = new StreamReader(e.Response.GetResponseStream()))
                {
                    object m;
                    if (Json.Ser.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()).TryGetValue("error", out m))
                        return m.ToString();
                }
            }
            catch { }
            return "Couldn't reach dorlelia.com - check your internet.";
        }

        /// <summary>Returns null on success, otherwise the error to show.</summary>
        public static string LogIn(string login, string password)
        {
            try
            {
                string body = Json.Ser.Serialize(new Dictionary<string, string> { { "login", login }, { "password", password } });
                // A reply lacking "token" or "name" throws KeyNotFoundException, which the general
                // catch returns as the message.
                var r = Json.Ser.Deserialize<Dictionary<string, object>>(Post("/api/login", body));
                Token = r["token"].ToString();
                Name = r["name"].ToString();
                Save();
                return null;
            }
            catch (WebException e) { return Err(e); }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>Re-reads the name and checks the token still works. False means it has to go.</summary>
        public static bool Check()
        {
            if (Token == null) return false;
            // The body is null here, so Post sends a GET.
            try { Name = Json.Ser.Deserialize<Dictionary<string, object>>(Post("/api/me", null, Token))["name"].ToString(); return true; }
            catch (WebException e) when (e.Response is HttpWebResponse h && h.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 drops the account. Any other failure, such as being offline, keeps
                // the token and returns true, so starting without internet does not sign the user
                // out.
                LogOut();
                return false;
            }
            catch { return true; }
        }

        public static void LogOut()
        {
            Name = null; Token = null;
            // The fields are cleared first, so a failed delete still leaves this run signed out.
            try { File.Delete(AccountFile); } catch { }
        }
    }
}
