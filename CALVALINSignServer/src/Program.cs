/*
 * Runs a blocking HTTP/1.1 loop on the loopback address, where each accepted connection is parsed
 * by SignServerRequestParser, answered once and closed before the next is accepted. Answer
 * dispatches on the parsed path: it lists the current user's personal certificates, hashes base64
 * data, or signs or verifies base64 documents through SignerHelper. Serve maps failures to status
 * codes. Write frames the single reply with a Content-Length and, when the request carried an
 * Origin, echoes it back in Access-Control-Allow-Origin.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CALVALIN.Crypto;
using CALVALIN.Crypto.Classes;
using CALVALIN.SignServer.Http.Exceptions;
using CALVALIN.SignServer.Http.Parsing;

namespace CALVALIN.SignServer {

	/// <summary>The local signing server: answers a browser page's requests on 127.0.0.1, one connection at a time.</summary>
	public static class Program {

		#region Methods

		public static void Main(string[] args) {
			// The port comes from the first argument, else 8090; a non-numeric argument makes
			// Int32.Parse throw before the listener starts.
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? Int32.Parse(args[0]) : 8090);
			listener.Start();
			while (true) {
				// Disposing the client after Serve closes the connection, so each connection
				// carries exactly one request; catching IOException keeps the loop accepting after
				// a client drops.
				using (TcpClient client = listener.AcceptTcpClient()) {
					try {
						Serve(client.GetStream());
					}
					catch (IOException) {
						// the client went away before the answer
					}
				}
			}
		}

		private static void Serve(Stream stream) {
			// request stays null when the parser constructor throws, and the reply then goes out
			// without an Origin header.
			SignServerRequestParser request = null;
			int status = 200;
			string body;
			// The two parser exceptions must be caught before the catch-all. That catch-all turns
			// any other failure, such as malformed JSON or base64 in Answer, into a 500 whose body
			// is the exception message.
			try {
				request = new SignServerRequestParser(stream);
				body = Answer(request);
			}
			catch (RequestUrlException e) {
				status = 404;
				body = e.Message;
			}
			catch (RequestTypeException e) {
				status = 400;
				body = e.Message;
			}
			catch (Exception e) {
				status = 500;
				body = e.Message;
			}
			Write(stream, status, request != null ? request.Origin : String.Empty, body);
		}

		private static string Answer(SignServerRequestParser request) {
			switch (request.Url) {
				case SignServerRequestParser.RequestUrl.GetCerts:
					// The parameterless X509Store opens the current user's My store.
					using (X509Store store = new X509Store()) {
						store.Open(OpenFlags.ReadOnly);
						return JsonSerializer.Serialize(store.Certificates.Select(c => new ExtendedCertificate(c)).ToArray());
					}
				case SignServerRequestParser.RequestUrl.GetHash:
					// Hashes are written back into the deserialized objects, so the reply echoes
					// the input array with Hash filled in; empty Data gives the hash of zero
					// bytes.
					DataHash[] hashes = JsonSerializer.Deserialize<DataHash[]>(request.Data);
					foreach (DataHash item in hashes) {
						item.Hash = Convert.ToBase64String(SignerHelper.GetHash(Convert.FromBase64String(item.Data)));
					}
					return JsonSerializer.Serialize(hashes);
				case SignServerRequestParser.RequestUrl.GetSigns:
				case SignServerRequestParser.RequestUrl.VerifySign:
					SignedDocument[] documents = JsonSerializer.Deserialize<SignedDocument[]>(request.Data);
					foreach (SignedDocument document in documents) {
						X509Certificate2 certificate = SignerHelper.FindCertificate(document.FindType, document.FindValue);
						document.Certificate = new ExtendedCertificate(certificate);
						byte[] doc = Convert.FromBase64String(document.Doc);
						if (request.Url == SignServerRequestParser.RequestUrl.GetSigns) {
							// Signing needs a native handle, so the certificate is looked up again
							// by the OpenKeyId of its wrapper; verification uses the managed
							// certificate and the page's base64 Signature instead.
							IntPtr signer = SignerHelper.FindCertificateByOpenKeyId(document.Certificate.OpenKeyId);
							document.Signature = Convert.ToBase64String(SignerHelper.Sign(signer, doc));
						} else {
							document.SignIsValid = SignerHelper.VerifySign(certificate, doc, Convert.FromBase64String(document.Signature));
						}
					}
					return JsonSerializer.Serialize(documents);
				default:
					// Remaining urls, such as Ping for "GET /", get status 200 with an empty body.
					return String.Empty;
			}
		}

		private static void Write(Stream stream, int status, string origin, string body) {
			// Content-Length counts UTF-8 bytes, not characters: a body of "é" is one character
			// but two bytes.
			byte[] content = Encoding.UTF8.GetBytes(body);
			// Phrases exist only for the four statuses Serve produces; any other code would be
			// labelled Internal Server Error.
			string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Internal Server Error";
			StringBuilder head = new StringBuilder();
			head.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, reason);
			head.Append("Content-Type: application/json; charset=utf-8\r\n");
			head.AppendFormat("Content-Length: {0}\r\n", content.Length);
			if (!String.IsNullOrEmpty(origin))
				head.AppendFormat("Access-Control-Allow-Origin: {0}\r\n", origin);
			head.Append("\r\n");
			stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
			stream.Write(content);
		}

		#endregion
	}
}
