using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace EllaNo.Core
{
    public class PrinterClientValidator
    {
        //can be modified
        private static int _port = 9091;
        private static bool _useTLS = true;
        private static int _timeout = 15000;

        public static int Port
        {
            get => _port;
            set => _port = value;
        }
        public static bool UseTLS
        {
            get => _useTLS;
            set => _useTLS = value;
        }
        public static int Timeout
        {
            get => _timeout;
            set => _timeout = value;
        }
        public static void Configure(int? port, bool? useTLS, int? timeout)
        {
            if (port != null)
            {
                Port = (int)port;
            }
            else
            {
                Port = 9091;
            }
            if (useTLS != null)
            {
                UseTLS = (bool)useTLS;
            }
            else
            {
                UseTLS = true;
            }
            if (timeout != null)
            {
                Timeout = (int)timeout;
            }
            else
            {
                Timeout = 15000;
            }
        }
        public static (bool isOk, string mfg) GetMFG(IPAddress clientIPAddress)
        {
            Logger logger = new Logger(LogAppComponent.Service, LogAppArea.Testing);
            logger.SetLoggingLevel(Enums.LogLevels.Debug);
            string deviceMFG = string.Empty;

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = ((message, cert, chain, sslPolicyErrors) =>
            {
                return true; // all is well so user mfg will continue... else error
            });
            using (handler)
            {
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.Timeout = TimeSpan.FromMilliseconds(Timeout);

                    var soapUrl = $"{(UseTLS ? "https" : "http")}://{clientIPAddress}:{Port}/ws/km-wsdl/information/device_information";

                    var soapEnvelope =
            @"<?xml version=""1.0"" encoding=""utf-8""?>
                <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                                  xmlns:wsa=""http://www.w3.org/2005/08/addressing""
                                  xmlns:kmdevinfo=""http://www.kyoceramita.com/ws/km-wsdl/information/device_information"">
                   <soapenv:Header>
                      <wsa:MessageID>uuid:12345678-1234-1234-1234-123456789abc</wsa:MessageID>
                      <wsa:To>" + soapUrl + @"</wsa:To>
                      <wsa:Action>http://www.kyoceramita.com/ws/km-wsdl/information/device_information/get_device_identification_information</wsa:Action>
                   </soapenv:Header>
                   <soapenv:Body>
                      <kmdevinfo:get_device_identification_informationRequest/>
                   </soapenv:Body>
                </soapenv:Envelope>";

                    var requestMessage = new HttpRequestMessage(HttpMethod.Post, soapUrl)
                    {
                        Content = new StringContent(soapEnvelope, System.Text.Encoding.UTF8, "text/xml")
                    };
                    requestMessage.Headers.Add("SOAPAction", "http://www.kyoceramita.com/ws/km-wsdl/information/device_information/get_device_identification_information");

                    try
                    {
                        var response = httpClient.Send(requestMessage);
                        var responseContent = response.Content.ReadAsStringAsync().Result;

                        // Parse XML to find manufacturing tag
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(responseContent);

                        var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsmgr.AddNamespace("kmdevinfo", "http://www.kyoceramita.com/ws/km-wsdl/information/device_information");

                        var node = xmlDoc.SelectSingleNode("//kmdevinfo:manufacturing", nsmgr);
                        if (node != null)
                        {
                            deviceMFG = node.InnerText;
                        }
                        else
                        {
                            return (false, string.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Error occurred during connection to authorize client");
                        logger.LogException(ex);
                        return (false, string.Empty);
                    }

                    return (true, deviceMFG);
                }
            }
        }
    }
}
