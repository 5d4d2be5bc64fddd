/*
 * Authenticates a login control by hashing the typed password and asking an SMS web service to
 * match it with the user name. On a match, it puts the user's name and numeric ID in response
 * cookies. userID stays -1 until a check succeeds.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Cryptography; 
using System.Text.RegularExpressions;

public partial class index : System.Web.UI.Page
{
    protected SMSWebService service = new SMSWebService();
    protected int userID = -1; 
    protected void Page_Load(object sender, EventArgs e)
    {

    }
    protected void Page_Init(object sender, EventArgs e)
    {
        
    }    
    protected void Login1_LoggedIn(object sender, EventArgs e)
    {
    }
    protected void Login1_Authenticate(object sender, AuthenticateEventArgs e)
    {
        // The service's returned ID is assigned inside the condition, and any value of -1 or less
        // counts as a failed login.
        if((userID = service.IsUserDataCorrect(Login1.UserName, CryptToMD5(Login1.Password))) > -1)
        {
            e.Authenticated = true;
            HttpCookie cookieUserName = new HttpCookie("userName");
            cookieUserName.Value = service.GetUserName(userID);
            Response.Cookies.Add(cookieUserName);
            HttpCookie cookieUserID = new HttpCookie("userID");
            // Concatenating with an empty string turns the ID into text, so 42 becomes "42".
            cookieUserID.Value = userID+""; 
            Response.Cookies.Add(cookieUserID);
        }
        else
        {
            e.Authenticated = false;            
        }       
    }
    protected void Login1_LoggingIn(object sender, LoginCancelEventArgs e)
    {
    }

    protected string CryptToMD5(string password)
    {
        // Create a new instance of the MD5 object.
        MD5 md5Hasher = MD5.Create();
        // Convert the input string to a byte array and compute the hash.
        byte[] data = System.Text.Encoding.Default.GetBytes(password);

        byte[] tData = md5Hasher.ComputeHash(data);
        // BitConverter gives text like "A1-0F-..."; removing dashes and lowering the case yields
        // 32 lowercase hex characters for the 16-byte hash.
        return Regex.Replace(BitConverter.ToString(tData), "-", "").ToLower();
    }
}
