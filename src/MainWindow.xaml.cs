/*
 * A WPF window that logs a user in to a REST service, then creates or updates a submitter request
 * and uploads PDF documents to it. The service host comes from the ApexHost app setting. Every
 * server action starts with the same login steps: GetSalt fetches the user's salt, HashPassword
 * turns the typed password plus that salt into a Base64 SHA-256 digest, and a POST to the login
 * endpoint returns an access token. That token is sent as a header on the call that follows. The
 * request ID text box is shared state: a successful create or update writes the server's ID into
 * it, and sendPDFFile reads it, so an upload only targets the right request after one of those
 * calls has succeeded.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using RestSharp;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Submitter_COI_Requests
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // This setting is process-wide, so every later HTTPS call from this window negotiates
            // TLS 1.2; it is set before any button can start a request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        // ================================================================================================
        public static string getHost() {
            return ConfigurationManager.AppSettings["ApexHost"];
        }
        public static string GetSalt(string srcUserName)
        {
            //User name         - API 2
            //====================================

            RestClient client = null;
            // Issues a GET to user/{name}/salt, with the user name placed into the path as typed.
            RestRequest request = null;
            IRestResponse response = null;

            string strSalt = null;
            string BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/" + srcUserName + "/salt";

            client = new RestClient(BaseURL);
            request = new RestRequest(Method.GET);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");

            response = client.Execute(request);

            // Only a successful status is parsed; any other response leaves strSalt null, and that
            // null is what the caller passes on to HashPassword.
            if (response.IsSuccessful)
            {
                dynamic r = JsonConvert.DeserializeObject<dynamic>(response.Content);
                strSalt = r.salt;
            }

            //====================================

            return strSalt;
        }
        // ================================================================================================
        public static string HashPassword(string srcPassword, string srcSalt)
        {
            // Password comes first and salt second, so "abc" with salt "xyz" hashes the UTF-8
            // bytes of "abcxyz". A null salt concatenates as empty, so only the password is
            // hashed. The 32-byte SHA-256 digest always encodes to a 44-character Base64 string.
            string strPasswordSalt = "";

            string TheResult = "";

            //Get salted password
            strPasswordSalt = srcPassword + srcSalt;

            //Hash it, including salt
            SHA256Managed SHA256 = new SHA256Managed();

            //Split the salted password into bytes, 
            var UTF8 = new System.Text.UTF8Encoding();

            //Wrap the hash result into form suitable for sending in the request
            TheResult = Convert.ToBase64String(SHA256.ComputeHash(UTF8.GetBytes(strPasswordSalt)));

            return TheResult;
        }
        // ================================================================================================
        private void btnBrowseMOU_Click(object sender, RoutedEventArgs e) {
            // Configure open file dialog box 
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Only the chosen path is stored here; the file is not read until sendPDFFile, so a
            // path typed straight into the box works the same way.
            dlg.DefaultExt = ".pdf"; // Default file extension 
            dlg.Filter = "PDF Files (*.pdf)|*.pdf"; // Filter files by extension 

            // Show open file dialog box 
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true) {
                // Open document 
                string filename = dlg.FileName;
                // ShowDialog returns a nullable bool, and both false and null mean the dialog was
                // cancelled, which leaves the previous path in place.
                tbMOUFile.Text = filename;
            }
        }
        // ================================================================================================
        private void btnBrowseCOI_Click(object sender, RoutedEventArgs e) {
            // Configure open file dialog box 
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".pdf"; // Default file extension 
            dlg.Filter = "PDF Files (*.pdf)|*.pdf"; // Filter files by extension 

            // Show open file dialog box 
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true) {
                // Open document 
                string filename = dlg.FileName;
                // Fills the COI path box, which sendPDFFile reads for any document type other than
                // "MOU" or "MOURequest".
                tbCOIFile.Text = filename;
            }
        }
        // ================================================================================================
        private void sendPDFFile(string strDocType) {

            // Logs in again on every call and then uploads one PDF. strDocType both chooses which
            // path box to read and is sent to the server as the documentType query value.
            RestClient client = null;
            RestRequest request = null;
            IRestResponse response = null;

            string BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            //User name         - API 2
            //====================================

            string SaltPassword = GetSalt(tbUserName.Text);
            string plainPassword = tbPassword.Password;

            // Same salt-and-hash sequence as the other two server actions; the resulting digest is
            // what gets sent as the password.
            string hashedPassword = HashPassword(plainPassword, SaltPassword);
            //Combine user name and hashed password in required format        
            string Login = "{\n\t\"user_name\" : \"";
            // Builds the login body by string concatenation, so user jdoe gives a two-property
            // JSON object with user_name "jdoe" and password set to the 44-character hash.
            Login += tbUserName.Text;
            Login += "\",\n\t\"password\" : \"";
            Login += hashedPassword;
            Login += "\"\n}";

            client = new RestClient(BaseURL);
            request = new RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", Login, ParameterType.RequestBody);

            response = client.Execute(request);

            // If login fails, the method returns without uploading and without showing any
            // message.
            if (response.IsSuccessful)
            {
                dynamic r = JsonConvert.DeserializeObject<dynamic>(response.Content);
                // The token from the login response is later sent in a custom access_token header,
                // not in an Authorization header.
                string strToken = r.access_token;
                //=======================================================================================

                //New submitter/Submitter Request - upload the document - API 5
                BaseURL = null;
                client = null;
                request = null;
                response = null;


                string strPath = null;
                // "MOU" and "MOURequest" read the MOU path box; every other value, such as "COI"
                // or "COIRequest", reads the COI path box.
                if (strDocType == "MOU" || strDocType == "MOURequest") {
                    strPath = tbMOUFile.Text;
                } else {
                    strPath = tbCOIFile.Text;
                }
                // A missing file stops this one upload with a message. The caller continues, so a
                // later call for the other document still runs.
                if (!File.Exists(strPath)) {
                    MessageBox.Show("The " + strDocType + " file was not found: " + strPath);
                    return;
                }

                // The whole file is read into memory and sent as the raw request body with the
                // application/pdf content type.
                var TheFileData = File.ReadAllBytes(strPath);

                BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/postDocument";
                BaseURL = BaseURL + "?documentType=" + strDocType;
                // The request ID comes from the text box, which createNewSubmitterRequest or
                // updateMOUCOIRequest fills just before this method is called.
                BaseURL = BaseURL + "&requestID=" + tbRequestID.Text;
                client = new RestClient(BaseURL);
                request = new RestRequest(Method.POST);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", strToken);
                request.AddHeader("content-type", "application/pdf");
                request.AddParameter("undefined", TheFileData, ParameterType.RequestBody);
                response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    var TheReturnedData = JsonConvert.DeserializeObject<dynamic>(response.Content);
                    string strStatus = TheReturnedData.result;
                }
            }
        }
        // ================================================================================================
        private bool createNewSubmitterRequest() {

            // Returns true only when both the login and the submitterRequest call succeed. On
            // success the server's ID replaces the text box contents.
            string strRequestID = "0";
            RestClient client = null;
            RestRequest request = null;
            IRestResponse response = null;

            string BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            //User name         - API 2
            //====================================

            string SaltPassword = GetSalt(tbUserName.Text);
            string plainPassword = tbPassword.Password;

            string hashedPassword = HashPassword(plainPassword, SaltPassword);
            //Combine user name and hashed password in required format        
            string Login = "{\n\t\"user_name\" : \"";
            Login += tbUserName.Text;
            Login += "\",\n\t\"password\" : \"";
            Login += hashedPassword;
            Login += "\"\n}";

            client = new RestClient(BaseURL);
            request = new RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", Login, ParameterType.RequestBody);

            response = client.Execute(request);

            if (response.IsSuccessful)
            {
                dynamic r = JsonConvert.DeserializeObject<dynamic>(response.Content);
                string strToken = r.access_token;
                //=======================================================================================

                //New submitter/Submitter Request - Receive request ID - API 3
                BaseURL = null;
                client = null;
                request = null;
                response = null;

                BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/submitterRequest";

                //If this is an update
                if (tbRequestID.Text == "" || tbRequestID.Text == " " || tbRequestID.Text == "0")
                {
                    BaseURL += "?RequestID=0";
                }
                else
                {
                    BaseURL = BaseURL + "?RequestID=" + tbRequestID.Text;
                }


                BaseURL = BaseURL + "&SubmitterTypeID=" + tbSubmitterTypeValue.Text;
                // The name and address lines go through Uri.EscapeDataString, so "12 Main St"
                // becomes "12%20Main%20St". The remaining fields are appended as typed.
                BaseURL = BaseURL + "&PrimaryName=" + Uri.EscapeDataString(tbSubmitterName.Text);
                BaseURL = BaseURL + "&Address1=" + Uri.EscapeDataString(tbAddress1.Text);
                BaseURL = BaseURL + "&Address2=" + Uri.EscapeDataString(tbAddress2.Text);
                BaseURL = BaseURL + "&City=" + tbCity.Text;
                BaseURL = BaseURL + "&StateName=" + tbState.Text;
                BaseURL = BaseURL + "&PostalCode=" + tbZipCode.Text;
                BaseURL = BaseURL + "&COIExpirationDate=" + tbCOIExpires.Text;
                // Submitter type "32" sets both update flags to true. Every other type asks for an
                // MOU update only, which matches the click handler uploading a COI only for "32".
                if (tbSubmitterTypeValue.Text == "32") {
                    BaseURL += "&UpdateMOU=true";
                    BaseURL += "&UpdateCOI=true";
                } else {
                    BaseURL += "&UpdateMOU=true";
                    BaseURL += "&UpdateCOI=false";
                }

                client = new RestClient(BaseURL);
                request = new RestRequest(Method.POST);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", strToken);
                // No body is attached, so all request data travels in the query string.
                request.AddHeader("content-type", "text/plain");

                response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    var TheReturnedData = JsonConvert.DeserializeObject<dynamic>(response.Content);
                    // The result is stored as the current request ID, so the MOU and COI uploads
                    // that follow in the click handler go to this request.
                    strRequestID = TheReturnedData.result;

                    //Fill the request ID for use in other operations
                    tbRequestID.Text = strRequestID;
                    return true;
                }
            }
            // Reached both when login fails and when the create call fails; the caller treats
            // either case as "not created".
            return false;
        }
        // ================================================================================================
        private void updateMOUCOIRequest() {

            // Uses the same login steps as creation but calls updateMOUCOIRequest, sending
            // SubmitterID and checkbox-driven flags instead of name and submitter type.
            string strRequestID = "0";
            RestClient client = null;
            RestRequest request = null;
            IRestResponse response = null;

            string BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            //User name         - API 2
            //====================================

            string SaltPassword = GetSalt(tbUserName.Text);
            string plainPassword = tbPassword.Password;

            string hashedPassword = HashPassword(plainPassword, SaltPassword);
            //Combine user name and hashed password in required format        
            string Login = "{\n\t\"user_name\" : \"";
            Login += tbUserName.Text;
            Login += "\",\n\t\"password\" : \"";
            Login += hashedPassword;
            Login += "\"\n}";


            client = new RestClient(BaseURL);
            request = new RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", Login, ParameterType.RequestBody);

            response = client.Execute(request);

            if (response.IsSuccessful) {
                dynamic r = JsonConvert.DeserializeObject<dynamic>(response.Content);
                string strToken = r.access_token;
                //=======================================================================================

                //Update submitter request - Receive request ID - API 3
                BaseURL = null;
                client = null;
                request = null;
                response = null;

                BaseURL = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/updateMOUCOIRequest";

                //If this is an update
                if (tbRequestID.Text == "" || tbRequestID.Text == " " || tbRequestID.Text == "0") {
                    BaseURL += "?RequestID=0";
                } else {
                    BaseURL = BaseURL + "?RequestID=" + tbRequestID.Text;
                }


                BaseURL = BaseURL + "&COIExpirationDate=" + tbCOIExpires.Text;
                BaseURL = BaseURL + "&SubmitterID=" + tbSubmitterID.Text;
                BaseURL = BaseURL + "&Address1=" + Uri.EscapeDataString(tbAddress1.Text);
                BaseURL = BaseURL + "&Address2=" + Uri.EscapeDataString(tbAddress2.Text);
                BaseURL = BaseURL + "&City=" + tbCity.Text;
                BaseURL = BaseURL + "&StateName=" + tbState.Text;
                BaseURL = BaseURL + "&PostalCode=" + tbZipCode.Text;
                // IsChecked is a nullable bool, so an unchecked or indeterminate box both send
                // false.
                if (cbUpdateMOU.IsChecked == true) {
                    BaseURL += "&UpdateMOU=true";
                } else {
                    BaseURL += "&UpdateMOU=false";
                }
                if (cbUpdateCOI.IsChecked == true) {
                    BaseURL += "&UpdateCOI=true";
                } else {
                    BaseURL += "&UpdateCOI=false";
                }

                client = new RestClient(BaseURL);
                request = new RestRequest(Method.POST);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", strToken);
                request.AddHeader("content-type", "text/plain");

                response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    var TheReturnedData = JsonConvert.DeserializeObject<dynamic>(response.Content);
                    strRequestID = TheReturnedData.result;

                    //Fill the request ID for use in other operations
                    tbRequestID.Text = strRequestID;
                    //=======================================================

                    if (cbUpdateMOU.IsChecked == true) {
                        // Each sendPDFFile call logs in again by itself. "MOURequest" reads the
                        // MOU path and "COIRequest" falls through to the COI path.
                        sendPDFFile("MOURequest");
                    }
                    if (cbUpdateCOI.IsChecked == true) {
                        sendPDFFile("COIRequest");
                    }


                    //=======================================================
                }
            }
        }
        // ================================================================================================
        private void cbSubmitterType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Expects every combo item to be a ComboBoxItem with a string Tag. That tag becomes
            // the SubmitterTypeID sent on creation and the value compared with "32".
            tbSubmitterTypeValue.Text = (string)((ComboBoxItem)cbSubmitterType.SelectedItem).Tag;
        }
        // ================================================================================================

        private void btnNewSubmitterRequest_Click(object sender, RoutedEventArgs e) {
            // Creation must succeed first because it supplies the request ID that the uploads
            // target; on failure the user gets a message and no upload is attempted.
            if (!createNewSubmitterRequest()) {
                MessageBox.Show("The submitter request was not created.");
                return;
            }

            // The MOU is always uploaded after a create; the COI is uploaded only for submitter
            // type "32".
            sendPDFFile("MOU");

            if (tbSubmitterTypeValue.Text == "32") {
                sendPDFFile("COI");
            }
        }

        private void btnUpdateMOUCOIRequest_Click(object sender, RoutedEventArgs e) {
            // Everything is delegated to updateMOUCOIRequest; the only messages the user can see
            // come from sendPDFFile's missing-file check.
            updateMOUCOIRequest();
        }
    }
}
