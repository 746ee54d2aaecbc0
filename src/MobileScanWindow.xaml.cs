/*
 * Runs a small hand-written HTTP listener on port 8888 on a background thread, so a phone on the
 * same network can open a scanner page and send barcodes into the parent bill window. The
 * constructor starts the server at once, and the listener thread polls for waiting connections and
 * hands each one to a thread-pool worker in HandleClient. A GET without a barcode parameter
 * receives the scanner page. A request carrying barcode= has its value cut out, unescaped and
 * passed to the parent on the UI thread through Dispatcher.Invoke. Manual entry in the window
 * takes the same path to the parent, and closing the window clears the running flag and stops the
 * listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bill_Book_Auto_Calculate
{
    public partial class MobileScanWindow : Window
    {
        /// <summary>
        /// Receives every barcode through OnBarcodeScanned, and is always called on the UI thread.
        /// </summary>
        private CreateBillWindow _parentWindow;
        private TcpListener _server;
        private Thread _serverThread;
        /// <summary>
        /// Shared between the UI thread, which clears it on close, and the listener loop, which
        /// reads it on each pass.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Used only for the address shown in the window and its instructions; the listener binds
        /// to all interfaces regardless.
        /// </summary>
        private string _localIP;
        private const int PORT = 8888;

        public MobileScanWindow(CreateBillWindow parent)
        {
            InitializeComponent();
            _parentWindow = parent;
            StartServer();
        }

        private void StartServer()
        {
            try
            {
                // Resolved before the thread starts so the status texts set from inside the thread
                // can show it.
                _localIP = GetLocalIPAddress();
                _isRunning = true;
                _serverThread = new Thread(() =>
                {
                    try
                    {
                        // Created inside the thread, so a failure to bind the port lands in the
                        // thread's own catch and is shown in a message box.
                        _server = new TcpListener(IPAddress.Any, PORT);
                        _server.Start();

                        // The window's controls belong to the dispatcher thread, so every text
                        // update from this thread is marshalled through Invoke.
                        Dispatcher.Invoke(() =>
                        {
                            ConnectionStatusText.Text = "✓ Server Running";
                            ConnectionStatusText.Foreground = Brushes.Green;
                            IPAddressText.Text = $"{_localIP}:{PORT}";
                            InstructionsText.Text =
                                $"1. Connect your phone to the same WiFi network\n" +
                                $"2. Open your phone's camera or a barcode scanner app\n" +
                                $"3. Visit: http://{_localIP}:{PORT}\n" +
                                $"4. Scan barcodes using your phone camera";
                        });

                        while (_isRunning)
                        {
                            // Polling Pending with a 100 ms sleep, instead of blocking in
                            // AcceptTcpClient, lets the loop notice _isRunning turning false
                            // within about one sleep interval.
                            if (_server.Pending())
                            {
                                TcpClient client = _server.AcceptTcpClient();
                                // Each connection is handled on the thread pool, so a slow client
                                // does not hold up accepting the next one.
                                ThreadPool.QueueUserWorkItem(HandleClient, client);
                            }
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show($"Server error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                });
                // A background thread does not keep the process alive after the window is gone.
                _serverThread.IsBackground = true;
                _serverThread.Start();
            }
            catch (Exception ex)
            {
                // Catches only failures in setting up the thread; errors from the listener itself
                // are reported by the thread's own catch.
                MessageBox.Show($"Failed to start server: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HandleClient(object state)
        {
            // The client is owned by this worker from here on, and the finally block always closes
            // it, so each connection carries one request and one reply.
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1024];
                // Reads a single chunk of at most 1024 bytes and treats it as the whole request;
                // routing only needs the request line to be inside it.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                string request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // If request is just home page, serve HTML
                if (request.StartsWith("GET") && !request.Contains("barcode="))
                {
                    string html = GetScannerHTML();
                    // Content-Length counts UTF-8 bytes, not characters, because the page contains
                    // non-ASCII symbols; html.Length would give a smaller number than the bytes
                    // actually sent.
                    string response = $"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: {Encoding.UTF8.GetByteCount(html)}\r\n\r\n{html}";
                    byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                }
                // If request contains barcode data
                else if (request.Contains("barcode="))
                {
                    // Adding 8 skips the length of "barcode=", so startIndex points at the first
                    // character of the value.
                    int startIndex = request.IndexOf("barcode=") + 8;
                    int endIndex = request.IndexOf("&", startIndex);
                    // The value ends at the next parameter separator, else at the space before the
                    // HTTP version, else at the end of the text read. For example, "GET
                    // /?barcode=123%20A HTTP/1.1" has no "&", so the value ends at the space,
                    // giving "123%20A", which unescapes to "123 A".
                    if (endIndex == -1) endIndex = request.IndexOf(" ", startIndex);
                    if (endIndex == -1) endIndex = request.Length;

                    string barcode = request.Substring(startIndex, endIndex - startIndex);
                    barcode = Uri.UnescapeDataString(barcode);

                    // Invoke blocks this worker until the parent has handled the barcode, so the
                    // reply goes out only after the bill has been updated.
                    Dispatcher.Invoke(() =>
                    {
                        LastScannedText.Text = $"Last Scanned: {barcode}";
                        _parentWindow.OnBarcodeScanned(barcode, "Scanner");
                    });

                    // The reply page sends the browser back to / after one second, which reloads
                    // the scanner page.
                    string html = "<html><body><h2>✓ Barcode Scanned!</h2><p>Processing...</p><script>setTimeout(() => window.location='/', 1000);</script></body></html>";
                    string httpResponse = $"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: {Encoding.UTF8.GetByteCount(html)}\r\n\r\n{html}";
                    byte[] responseBytes = Encoding.UTF8.GetBytes(httpResponse);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                }
            }
            catch { }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Served on every plain GET. Its script reads barcodes from the camera and sends each one
        /// as a fetch to /?barcode= with the value URI-encoded, which is the format HandleClient
        /// parses. Manual entry on the page sends the same request.
        /// </summary>
        private string GetScannerHTML()
        {
            return @"
<!DOCTYPE html>
<html>
<head>
    <meta name='viewport' content='width=device-width, initial-scale=1'>
    <title>Mobile Barcode Scanner</title>
    <style>
        body {
            font-family: Arial, sans-serif;
            margin: 0;
            padding: 20px;
            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
            min-height: 100vh;
            display: flex;
            flex-direction: column;
            align-items: center;
        }
        .container {
            background: white;
            border-radius: 15px;
            padding: 30px;
            box-shadow: 0 10px 30px rgba(0,0,0,0.3);
            max-width: 500px;
            width: 100%;
        }
        h1 {
            color: #333;
            text-align: center;
            margin-bottom: 10px;
        }
        p {
            text-align: center;
            color: #666;
            margin-bottom: 30px;
        }
        #video {
            width: 100%;
            border-radius: 10px;
            background: #000;
        }
        #canvas {
            display: none;
        }
        #result {
            margin-top: 20px;
            padding: 15px;
            background: #f0f9ff;
            border-radius: 10px;
            border-left: 4px solid #3b82f6;
            display: none;
        }
        #manualInput {
            margin-top: 20px;
        }
        input[type='text'] {
            width: 100%;
            padding: 12px;
            border: 2px solid #ddd;
            border-radius: 8px;
            font-size: 16px;
            box-sizing: border-box;
        }
        button {
            width: 100%;
            padding: 15px;
            background: #FF9800;
            color: white;
            border: none;
            border-radius: 8px;
            font-size: 16px;
            font-weight: bold;
            cursor: pointer;
            margin-top: 10px;
        }
        button:hover {
            background: #FB8C00;
        }
        .status {
            text-align: center;
            margin-top: 15px;
            color: #666;
            font-size: 14px;
        }
    </style>
    <script src='https://unpkg.com/@zxing/library@latest'></script>
</head>
<body>
    <div class='container'>
        <h1>📷 Barcode Scanner</h1>
        <p>Point your camera at a barcode</p>
        
       <video id=""video"" autoplay muted playsinline></video>

        <canvas id='canvas'></canvas>
        
        <div id='result'></div>
        
        <div id='manualInput'>
            <input type='text' id='barcodeInput' placeholder='Or enter barcode manually'>
            <button onclick='submitBarcode()'>Submit Barcode</button>
        </div>
        
        <div class='status' id='status'>Initializing camera...</div>
    </div>

    <script>
const video = document.getElementById('video');
const resultDiv = document.getElementById('result');
const statusDiv = document.getElementById('status');

const codeReader = new ZXing.BrowserBarcodeReader();

async function startScanning() {
    try {
        const devices = await codeReader.listVideoInputDevices();
        const backCamera = devices.find(d => d.label.toLowerCase().includes('back')) || devices[0];

        statusDiv.textContent = '✓ Camera ready - Scan barcode';

        codeReader.decodeFromVideoDevice(
            backCamera.deviceId,
            video,
            (result, err) => {
                if (result) {
                    handleBarcode(result.text);
                }
            }
        );
    } catch (err) {
        statusDiv.textContent = '❌ Camera error. Try HTTPS or manual entry.';
        console.error(err);
    }
}

function handleBarcode(barcode) {
    resultDiv.innerHTML = '<strong>✓ Scanned:</strong> ' + barcode;
    resultDiv.style.display = 'block';
    statusDiv.textContent = 'Sending...';

    fetch('/?barcode=' + encodeURIComponent(barcode))
        .then(() => {
            statusDiv.textContent = '✓ Sent to billing system';
        });
}

function submitBarcode() {
    const value = document.getElementById('barcodeInput').value.trim();
    if (value) {
        handleBarcode(value);
        document.getElementById('barcodeInput').value = '';
    }
}

startScanning();
</script>

</body>
</html>";
        }

        /// <summary>
        /// Returns the first IPv4 address in the DNS entry for the host name, and falls back to
        /// loopback when there is none or the lookup throws.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        return ip.ToString();
                }
                return "127.0.0.1";
            }
            catch { return "127.0.0.1"; }
        }

        private void ManualEntry_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so that input made only of whitespace is rejected by the emptiness check
            // below.
            string barcode = ManualBarcodeBox.Text?.Trim();
            if (!string.IsNullOrEmpty(barcode))
            {
                LastScannedText.Text = $"Last Scanned: {barcode}";
                // Uses the same source label as network scans, so the parent receives manual
                // entries exactly as it receives phone scans.
                _parentWindow.OnBarcodeScanned(barcode, "Scanner");
                ManualBarcodeBox.Text = "";
            }
            else
            {
                MessageBox.Show("Please enter a barcode.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only shows fixed instructions; it opens no connection.
        /// </summary>
        private void USBConnection_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "USB CONNECTION INSTRUCTIONS:\n\n" +
                "1. Enable USB Debugging on your Android phone\n" +
                "2. Connect phone via USB cable\n" +
                "3. Run: adb forward tcp:8888 tcp:8888\n" +
                "4. Open Chrome on phone and visit: localhost:8888\n\n" +
                "Note: Requires Android Debug Bridge (ADB) installed on PC",
                "USB Connection Guide",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clearing the flag ends the polling loop, and Stop releases the port.
            _isRunning = false;
            _server?.Stop();
            // Waits at most one second for the listener thread; as a background thread it does not
            // hold the process open if it is still running after that.
            _serverThread?.Join(1000);
            base.OnClosed(e);
        }
    }
}
