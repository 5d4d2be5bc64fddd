/*
 * Runs the web client behind nginx and fastcgi-mono-server4 once per fixture, on a database with
 * two users, and posts its login form as a browser would, checking the status and cookies of each
 * reply.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace SMSServer.Tests
{
	/// <summary>
	/// The web client's login page served as the README serves it: nginx in front of
	/// fastcgi-mono-server4, on a copy of the site with a database made from the schema.
	/// </summary>
	[TestFixture]
	public class WebLoginTests
	{
		private string folder;
		private Process server;

		[TestFixtureSetUp]
		public void StartTheSite()
		{
			folder = TestDatabase.NewFolder();
			string site = Path.Combine(folder, "site");
			string source = Path.Combine(TestDatabase.Root, "WebSMSClient/src");
			Directory.CreateDirectory(Path.Combine(site, "bin"));
			Directory.CreateDirectory(Path.Combine(site, "App_Data"));
			foreach (string file in new string[] { "index.aspx", "index.aspx.cs", "web.config", "bin/WebSMSClient.dll", "bin/OleDb.dll" })
				File.Copy(Path.Combine(source, file), Path.Combine(site, file));
			string database = TestDatabase.Create(Path.Combine(site, "App_Data"));
			// The password is stored as the lowercase hex of its MD5 hash, two digits per byte.
			string hash = string.Empty;
			foreach (byte b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("secret")))
				hash += b.ToString("x2");
			// The login test expects jan's userID to be 2, since jan is the second row inserted
			// here.
			TestDatabase.Execute(database, "INSERT INTO UserList (usNick, usFullName, usPassword) VALUES ('admin', 'Site Admin', ''), ('jan', 'Jan Novak', ?)", hash);

			server = Process.Start(new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + site + " /socket=tcp:127.0.0.1:9000") { UseShellExecute = false, WorkingDirectory = folder });
			// The -p prefix puts nginx's working files in the temp folder; teardown uses the same
			// prefix and config so that its stop signal reaches this instance.
			Process.Start("nginx", "-p " + folder + " -c " + Path.Combine(TestDatabase.Root, "stubs/nginx/nginx.conf")).WaitForExit();
			// Waits up to about a minute, polling every half second, because Get returns null
			// until the site answers.
			for (int i = 0; i < 120 && Get() == null; i++)
				Thread.Sleep(500);
		}

		[TestFixtureTearDown]
		public void StopTheSite()
		{
			Process.Start("nginx", "-p " + folder + " -c " + Path.Combine(TestDatabase.Root, "stubs/nginx/nginx.conf") + " -s stop").WaitForExit();
			server.Kill();
		}

		/// <summary>
		/// Any WebException, including an error status, counts as no page.
		/// </summary>
		private static string Get()
		{
			try
			{
				return new WebClient().DownloadString("http://127.0.0.1:8080/index.aspx");
			}
			catch (WebException)
			{
				return null;
			}
		}

		private static HttpWebResponse LogIn(string user, string password, out string page)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			// Copies the page's hidden fields so the post carries the state the form expects; the
			// pattern needs type, name, id and value in that order.
			foreach (Match hidden in Regex.Matches(Get(), "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
				fields[hidden.Groups[1].Value] = hidden.Groups[2].Value;
			fields["Login1$UserName"] = user;
			fields["Login1$Password"] = password;
			fields["Login1$LoginButton"] = "Log In";
			StringBuilder body = new StringBuilder();
			foreach (KeyValuePair<string, string> field in fields)
				body.Append(WebUtility.UrlEncode(field.Key)).Append('=').Append(WebUtility.UrlEncode(field.Value)).Append('&');
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080/index.aspx");
			request.Method = "POST";
			// Redirects are not followed and a cookie container is set, so the status and cookies
			// of the reply itself stay visible in the response.
			request.AllowAutoRedirect = false;
			request.CookieContainer = new CookieContainer();
			request.ContentType = "application/x-www-form-urlencoded";
			byte[] data = Encoding.UTF8.GetBytes(body.ToString());
			request.GetRequestStream().Write(data, 0, data.Length);
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			page = new StreamReader(response.GetResponseStream()).ReadToEnd();
			return response;
		}

		[Test]
		public void RightPasswordLogsInWithTheUserCookies()
		{
			string page;
			HttpWebResponse response = LogIn("jan", "secret", out page);
			// A right password answers with a redirect (302) that carries the user's name, the
			// user's ID and the .MONOAUTH cookie.
			Assert.AreEqual(HttpStatusCode.Found, response.StatusCode);
			Assert.AreEqual("Jan Novak", response.Cookies["userName"].Value);
			Assert.AreEqual("2", response.Cookies["userID"].Value);
			Assert.IsNotNull(response.Cookies[".MONOAUTH"]);
		}

		[Test]
		public void WrongPasswordIsRefused()
		{
			string page;
			// This password differs only in case, so its hash differs and the page comes back with
			// the failure text and no user cookies.
			HttpWebResponse response = LogIn("jan", "Secret", out page);
			Assert.AreEqual(HttpStatusCode.OK, response.StatusCode);
			StringAssert.Contains("Your login attempt was not successful", page);
			Assert.IsNull(response.Cookies["userName"]);
			Assert.IsNull(response.Cookies["userID"]);
		}
	}
}
