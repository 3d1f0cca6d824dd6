// Stand-in for a printer's SOAP device-information service (Kyocera km-wsdl), which PrinterClientValidator.GetMFG asks
// for the maker of a device that connects to the POP3 or SMTP server. Plain HTTP on 127.0.0.1; every POST to
// /ws/km-wsdl/information/device_information is answered with the manufacturing string given at start.
// Usage: Printer <port> <manufacturing string>
using System.Net;
using System.Security;
using System.Text;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: Printer <port> <manufacturing string>");
    return 2;
}

string envelope =
    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
    "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
    "xmlns:kmdevinfo=\"http://www.kyoceramita.com/ws/km-wsdl/information/device_information\">" +
    "<soapenv:Body><kmdevinfo:get_device_identification_informationResponse><kmdevinfo:result>SUCCESS</kmdevinfo:result>" +
    $"<kmdevinfo:manufacturing>{SecurityElement.Escape(args[1])}</kmdevinfo:manufacturing>" +
    "</kmdevinfo:get_device_identification_informationResponse></soapenv:Body></soapenv:Envelope>";
byte[] body = Encoding.UTF8.GetBytes(envelope);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine("READY");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    HttpListenerResponse response = context.Response;
    if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/ws/km-wsdl/information/device_information")
    {
        response.ContentType = "application/soap+xml; charset=utf-8";
        await response.OutputStream.WriteAsync(body);
    }
    else
    {
        response.StatusCode = 404;
    }
    response.Close();
}
