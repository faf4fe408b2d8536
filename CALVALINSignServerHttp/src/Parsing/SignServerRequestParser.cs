/*
 * Reads an HTTP message head from a stream byte by byte up to the blank line and classifies its
 * first line either as a request, whose method and path are mapped to a route, or as a status
 * line. Header fields then go into a case-insensitive ItemCollection, which the Host, Port and
 * Origin properties query. The constructor runs ParseHeader first because deciding whether to read
 * a body, and choosing its charset, both depend on Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CALVALIN.SignServer.Http.Exceptions;
using CALVALIN.SignServer.Http.Parsing.Items;

namespace CALVALIN.SignServer.Http.Parsing {

	public class SignServerRequestParser {

		/// <summary>
		/// Routes picked in ParseHeader from the request path; Ping is also the default value when
		/// the first line is a status line.
		/// </summary>
		public  enum  RequestUrl {
			Ping,
			GetCerts,
			GetSigns,
			VerifySign,
			GetHash
		}

		#region Constants

		private const Int32 BufSize = 4096;

		#endregion

		#region Properties

		public String Method { get; private set; }

		public string Header { get; private set; }

		/// <summary>
		/// Set only in the constructor; stays null when no body is read.
		/// </summary>
		public string Data { get; }

		public string UrlStr { get; private set; }

		public RequestUrl Url { get; private set; }

		public ItemCollection Items { get; private set; }

		public byte[] Source { get; }

		public String Host {
			// The cast holds because AddItem always creates an ItemHost for a field named host in
			// any case.
			get { return Items.ContainsKey("Host") ? ((ItemHost) Items["Host"]).Host : String.Empty; }
		}

		public int Port {
			get { return Items.ContainsKey("Host") ? ((ItemHost) Items["Host"]).Port : 80; }
		}

		public String Origin {
			get { return Items.ContainsKey("Origin") ? Items["Origin"].Source : String.Empty; }
		}

		/// <summary>
		/// Set only when the first line is a status line; it is 0 for requests or for a status that
		/// fails to parse.
		/// </summary>
		public int StatusCode {
			get { return _statusCode; }
		}

		public string StatusMessage { get; private set; }

		#endregion

		#region Fields

		private String _httpVersion = "1.1";

		private int _statusCode;

		#endregion

		#region Constructors

		public SignServerRequestParser(Stream inputStream) {
			Method = "GET";
			StatusMessage = String.Empty;
			Source = null;
			UrlStr = String.Empty;
			ParseHeader(inputStream);
			// The raw header is tested because Method already maps OPTIONS to POST; for example,
			// GET /getCerts without Content-Length reads no body, while POST /getHash without it
			// throws from GetDataBytes.
			if (UrlStr != "/" && (Items.ContainsKey("Content-Length") || !Regex.IsMatch(Header, @"^(GET|OPTIONS)\s", RegexOptions.IgnoreCase))) {
				Data = GetSourceAsString(GetDataBytes(inputStream));
			}
		}

		#endregion

		#region Methods

		/// <summary>Парсинг заголовка</summary>
		private void ParseHeader(Stream inputStream) {
			//считываем поток в байтограмму
			Header = GetSourceAsString(GetHeaderBytes(inputStream));
			// Items is created only after the header is decoded, so GetSourceAsString sees null
			// and decodes the header as UTF-8.
			Items = new ItemCollection();
			//извлекаем тип запроса
			string startLine = Header.Substring(0, Header.IndexOf("\r\n"));
			Regex regex = new Regex(@"(?<method>.+)\s+(?<path>.+)\s+HTTP/(?<version>[\d\.]+)", RegexOptions.Multiline);
			if (regex.IsMatch(startLine)) { //запрос
				Match match = regex.Match(startLine);
				String rawMethod = match.Groups["method"].Value.ToUpper();
				switch (rawMethod) {
					case "GET":
						Method = "GET";
						break;
					case "POST":
					case "OPTIONS": //иногда запрос отправляется методом options
						Method = "POST";
						break;
					default:
						throw new RequestTypeException(@"Invalid type request: {0}", rawMethod);
				}

				UrlStr = match.Groups["path"].Value;
				// Matching is by prefix, so a query string such as /getCerts?x=1 still routes to
				// GetCerts, while only an exact "/" is Ping.
				if (UrlStr == "/")
					Url = RequestUrl.Ping;
				else if (UrlStr.StartsWith("/getCerts"))
					Url = RequestUrl.GetCerts;
				else if (UrlStr.StartsWith("/getSigns"))
					Url = RequestUrl.GetSigns;
				else if (UrlStr.StartsWith("/getHash"))
					Url = RequestUrl.GetHash;
				else if (UrlStr.StartsWith("/verifySign"))
					Url = RequestUrl.VerifySign;
				else
					throw new RequestUrlException("Invalid url request: {0}", UrlStr);
				_httpVersion = match.Groups["version"].Value;
			}
			else { //ответ
				// A first line that is not a request is read as a status line, e.g. HTTP/1.1 200
				// OK gives status 200 and message OK.
				regex = new Regex(@"HTTP/(?<version>[\d\.]+)\s+(?<status>\d+)\s*(?<msg>.*)", RegexOptions.Multiline);
				Match match = regex.Match(startLine);
				Int32.TryParse(match.Groups["status"].Value, out _statusCode);
				StatusMessage = match.Groups["msg"].Value;
				_httpVersion = match.Groups["version"].Value;
			}
			//извлекаем данные заголовка
			regex = new Regex(@"^(?<key>[^\x3A]+)\:\s{1}(?<value>.+)$", RegexOptions.Multiline);
			// A key may pick up a leading CR LF and a value keeps its trailing CR, which is why
			// both are trimmed below; a field needs one whitespace character after its colon to
			// match.
			MatchCollection matchCollection = regex.Matches(Header.Replace(startLine, ""));
			foreach (Match _match in matchCollection) {
				string itemKey = _match.Groups["key"].Value.Trim("\r\n".ToCharArray());
				// The first occurrence of a repeated field wins, which also keeps AddItem from
				// throwing on the duplicate.
				if (!Items.ContainsKey(itemKey)) {
					Items.AddItem(itemKey, _match.Groups["value"].Value.Trim("\r\n".ToCharArray()));
				}
			}
		}

		/// <summary>Считывает данные после заголовка (POST параметры)</summary>
		private byte[] GetDataBytes(Stream inputStream) {
			using (MemoryStream ms = new MemoryStream()) {
				//чтение параметров для метода POST можно определить длину сообщения заголовке содержится тег: Content-Length: xxx
				if (!Items.ContainsKey("Content-Length"))
					throw new RequestTypeException(@"Miss header field Content-Length");

				Int32 contentLen = Convert.ToInt32(Items["Content-Length"].Source);
				/* Если 'content-length' определена, используем ее */
				Byte[] buf = new Byte[BufSize];
				int to_read = contentLen;
				while (to_read > 0) {
					// Reads at most 4096 bytes at a time, e.g. a Content-Length of 10000 takes
					// reads of up to 4096, 4096 and 1808 bytes.
					int numread = inputStream.Read(buf, 0, Math.Min(BufSize, to_read));
					// A zero-byte read means the stream ended before Content-Length bytes arrived.
					if (numread == 0) {
						if (to_read == 0)
							break;
						throw new Exception("client disconnected during post");
					}
					to_read -= numread;
					ms.Write(buf, 0, numread);
				}
				ms.Seek(0, SeekOrigin.Begin);
				return ms.ToArray();
			}
		}

		/// <summary>Выделяет из входящей строки заголовок</summary>
		private static byte[] GetHeaderBytes(Stream inputStream) {
			// Reading one byte at a time consumes nothing past the blank line, so the body read
			// later starts at its first byte.
			List<byte> buffer = new List<byte>();
			while (!EndsWithHeaderTerminator(buffer)) {
				int next_char = inputStream.ReadByte();
				if (next_char == -1) {
					/* поток закрыт до конца заголовка */
					throw new Exception("client disconnected during header");
				}
				buffer.Add(Convert.ToByte(next_char));
			}
			return buffer.ToArray();
		}

		/// <summary>
		/// True once the last four bytes are CR LF CR LF, the blank line that ends an HTTP header.
		/// </summary>
		private static bool EndsWithHeaderTerminator(List<byte> buffer) {
			int n = buffer.Count;
			return n >= 4 && buffer[n - 4] == 13 && buffer[n - 3] == 10 && buffer[n - 2] == 13 && buffer[n - 1] == 10;
		}

		/// <summary>
		/// Uses the Content-Type charset when Items holds one and the runtime knows it; any lookup
		/// failure keeps UTF-8.
		/// </summary>
		private String GetSourceAsString(byte[] data) {
			Encoding encoding = Encoding.UTF8;
			if (Items != null && Items.ContainsKey("Content-Type") && !String.IsNullOrEmpty(((ItemContentType) Items["Content-Type"]).Charset))
				try {
					//попытка получить кодировку указанную в параметрах запроса
					encoding = Encoding.GetEncoding(((ItemContentType) Items["Content-Type"]).Charset);
				}
				catch {
					//значение по умолчанию
				}
			return encoding.GetString(data);
		}

		#endregion

		#region Overrides Methods

		/// <summary>
		/// Gives the path followed by the normalised method, e.g. "/getHash POST".
		/// </summary>
		public override string ToString() {
			return String.Format("{0} {1}", UrlStr, Method);
		}

		#endregion
	}


}
