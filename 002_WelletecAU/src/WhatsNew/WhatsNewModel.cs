/*
 * Fetches, caches and loads a news feed for the plugin view. GetWhatsNewModel runs on a worker
 * thread and reads the agent ID and server settings from the registry. It checks the server with a
 * POST, asks for the list of news file paths, then prunes and downloads .json files in a local
 * folder. Next it parses every local file, marks files not yet named in a cache file as new, and
 * keeps the newest NewsCounter items. Each request resets and sets HTTPError, so it reflects the
 * last request made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Welletec.AU.PluginConnector;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ude;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using NLog;

namespace Welletec.AU.WhatsNew {
	/// <summary>
	/// A bindable model that holds the feed plus its connection settings; each settable property
	/// raises PropertyChanged under its own name.
	/// </summary>
	public class WhatsNewModel : INotifyPropertyChanged {
		#region Свойства
		/// <summary>
		/// Количество отображаемых новостей на Начальной странице
		/// </summary>
		public static int NewsCounter { get; set; } = 10;
		/// <summary>
		/// Кэш новостей
		/// </summary>
		private static string PathToNewsCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData", "news.cache");
		/// <summary>
		/// Путь к локальной папке с новостями
		/// </summary>
		private static string PathToMetaDataNews = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData", "News");
		#endregion
		#region INotifyPropertyChanged Members 
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName supplies the calling property's name, so setters call this without an
		/// argument.
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
			if(PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
		#region Данные
		/// <summary>
		/// Свойство новостной ленты
		/// </summary>
		private ObservableCollection<WhatsNew> news = new ObservableCollection<WhatsNew>();
		/// <summary>
		/// Replacing the collection notifies bindings, while items added to it are reported by the
		/// ObservableCollection itself.
		/// </summary>
		public ObservableCollection<WhatsNew> News {
			get {
				return news;
			}
			set {
				news = value;
				NotifyPropertyChanged();
			}
		}
		private string httperror;
		/// <summary>
		/// Сообщение об HTTP-ошибке, если есть
		/// </summary>
		public string HTTPError {
			get {
				return httperror;
			}
			set {
				httperror = value;
				// IsHTTPError follows this value: null or empty clears it and any text sets it, so
				// assigning null resets both.
				IsHTTPError = !String.IsNullOrEmpty(value);
				NotifyPropertyChanged();
			}
		}
		private bool ishttperror;
		/// <summary>
		/// Булева заглушка привязки языка разметки
		/// </summary>
		public bool IsHTTPError {
			get {
				return ishttperror;
			}
			set {
				ishttperror = value;
				NotifyPropertyChanged();
			}
		}
		private string agentid;
		/// <summary>
		/// ID текущего устройства
		/// </summary>
		public string AgentID {
			get {
				return agentid;
			}
			set {
				agentid = value;
				NotifyPropertyChanged();
			}
		}
		private string serveraddress;
		/// <summary>
		/// Адрес сервера новостей
		/// </summary>
		public string ServerAddress {
			get {
				return serveraddress;
			}
			set {
				serveraddress = value;
				NotifyPropertyChanged();
			}
		}
		private bool isuseproxy;
		/// <summary>
		/// Использование прокси-сервера 
		/// </summary>
		public bool IsUseProxy {
			get {
				return isuseproxy;
			}
			set {
				isuseproxy = value;
				NotifyPropertyChanged();
			}
		}
		private WebProxy proxy;
		/// <summary>
		/// Настройки прокси-сервера
		/// </summary>
		public WebProxy Proxy {
			get {
				return proxy;
			}
			set {
				proxy = value;
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Computed on each read and never raised through PropertyChanged, so bindings to it do not
		/// refresh when IsLatest flags change.
		/// </summary>
		public bool HasLatestNews {
			get {
				return News.Any(a => a.IsLatest);
			}
		}
		#endregion
		/// <summary>
		/// ctor
		/// </summary>
		public WhatsNewModel() {

		}
		/// <summary>
		/// Получить модель
		/// </summary>
		/// <returns>Асинхронное задание: модель новостей</returns>
		public async Task<WhatsNewModel> GetWhatsNewModel() {
			//Синхронизировать метаданные новостей
			return await Task.Run(() => {
				//Если папки для новостей нет, создать
				if(!Directory.Exists(PathToMetaDataNews)) {
					// The folder is created first because the EnumerateFiles calls below throw
					// when it is missing.
					Directory.CreateDirectory(PathToMetaDataNews);
				}
				// A new model is filled and returned; the instance this method is called on stays
				// empty.
				WhatsNewModel Model = new WhatsNewModel();
				//Получить идентификатор агента
				Model.AgentID = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
								?.OpenSubKey("SOFTWARE\\WELLETEC\\GARVANEX3.0", false)
								?.GetValue("AgentSupervisor")?.ToString();
				//Получить параметры подключения к серверу новостей из реестра
				Model.GetConnectionOptions();
				// AgentID is null when the HKLM key or value is absent, and it then joins the
				// request bodies as empty text. Any exception below is logged, and the model is
				// returned as far as it was filled.
				try {
					//Арендовать сеть, обновить новости
					if(Model.GetConnection(Model.ServerAddress, Model.AgentID)) {
						// Headers are server paths of news files; if the request fails, the list
						// comes back empty and HTTPError is set.
						List<string> Headers = Model.GetNewsHeaders(Model.ServerAddress, Model.AgentID);
						// Pruning scans subfolders too, while loading below reads only the top
						// folder.
						var files = Directory.EnumerateFiles(PathToMetaDataNews, "*.json", SearchOption.AllDirectories).ToList();
						files.ForEach(localFile => {
							// Each deletion is isolated, so a failure leaves that file in place
							// without stopping the rest.
							try {
								// A local file is kept if its path contains the last segment of
								// some header; for example, header "feed/item7.json" keeps
								// "item7.json". Pruning is skipped after a failed header request,
								// but an empty list with no error deletes every local .json file.
								if(!Model.IsHTTPError && !Headers.Any(h => localFile.Contains(h.Split('/').Last()))) {
									File.Delete(localFile);
								}
							}
							catch {

							}
						});
						foreach(var file in Headers) {
							try {
								
								// Only the header's file name is kept, so every download lands
								// directly in the news folder.
								FileInfo FileToLocal = new FileInfo(Path.Combine(PathToMetaDataNews, Path.GetFileName(file.Replace("/", "\\"))));
								// The server address and header path are joined by plain
								// concatenation, with no separator added.
								string UriToFile = Model.ServerAddress + file;
								// The boolean result is not checked; per-file errors are logged
								// and the loop moves on.
								Model.GetNewsFile(UriToFile, FileToLocal);
							}
							catch(Exception x) {
								LogManager.GetCurrentClassLogger().Error(x);
							}
						}
					}
					// OpenOrCreate makes an empty cache on the first run, so every loaded file
					// then counts as new.
					using(var stream = new FileStream(PathToNewsCache, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
						string cacheData = "";
						// Disposing the reader also closes the cache stream, so the AppendAllText
						// calls below reopen the file on their own.
						using(StreamReader sr = new StreamReader(stream)) {
							cacheData = sr.ReadToEnd();
						}
						//Загрузить новости в Модель
						var jsons = Directory.EnumerateFiles(PathToMetaDataNews, "*.json");
						List<WhatsNew> News = new List<WhatsNew>();
						foreach(var json in jsons) {
							try {
								// The detected charset name is passed to Encoding.GetEncoding; a
								// name it does not know throws, and the catch below skips that
								// file.
								string encoding = GetEncoding(json);
								using(FileStream sourceStreamFile = new FileStream(json, FileMode.Open, FileAccess.Read, FileShare.Read)) {
									using(var streamReader = new StreamReader(sourceStreamFile, Encoding.GetEncoding(encoding))) {
										string data = streamReader.ReadToEnd();
										// Missing fields, an unknown content type or a bad date
										// make the converter throw, and the file is logged and
										// skipped.
										WhatsNew nw = JsonConvert.DeserializeObject<WhatsNew>(data, new WhatsNewConverter());
										// The cache is a space-separated list of seen file names,
										// searched as case-insensitive substrings; a name found
										// there marks the item as already seen.
										if(cacheData.IndexOf(Path.GetFileName(json), StringComparison.OrdinalIgnoreCase) >= 0) {
											nw.IsLatest = false;
										}
										else {
											nw.IsLatest = true;
											// On first sighting the item is flagged new and its
											// name is appended, so every later load treats it as
											// seen.
											File.AppendAllText(PathToNewsCache, Path.GetFileName(json) + " ");
										}
										News.Add(nw);
									}
								}
							}
							catch(Exception x) {
								LogManager.GetCurrentClassLogger().Error(x);
							}
						}
						// Sorted newest first by CreationTime and capped at NewsCounter; with 14
						// parsed files and the default of 10, the 4 oldest are dropped.
						News.OrderByDescending(o => o.CreationTime).Take(NewsCounter).ToList<WhatsNew>().ForEach(n => {
							Model.News.Add(n);
						});
					}
				}
				catch(Exception x) {
					LogManager.GetCurrentClassLogger().Error(x);
				}
				// Returned even after an exception, possibly with no news and with HTTPError
				// holding the last request's failure.
				return Model;
			});
		}
		/// <summary>
		/// Определить кодировку по BOM
		/// </summary>
		/// <param name="filename"> Имя файла</param>
		/// <returns>Кодировка, если определена, иначе UTF8</returns>
		private string GetEncoding(string filename) {
			// Ude reads the whole file to guess its charset, and a null result falls back to
			// "utf-8".
			using(var stream = File.OpenRead(filename)) {
				var cdet = new CharsetDetector();
				cdet.Feed(stream);
				cdet.DataEnd();
				return cdet.Charset ?? "utf-8";
			}
		}
		/// <summary>
		/// Получить параметры подключения к серверу новостей
		/// </summary>
		public void GetConnectionOptions() {
			RegistryKey AURegistryKey = null;
			//Прочитать секцию реестра AU, если есть данные о сервере, то взять настройки
			try {
				// OpenSubKey returns null for a missing key. If opening throws, the key stays null
				// and the creation branch below runs; if GetSettings throws, that branch does not
				// run.
				AURegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
							   .OpenSubKey("SOFTWARE\\WELLETEC\\Welletec.Services\\AU");
				if(AURegistryKey != null) {
					GetSettings(AURegistryKey);
					LogManager.GetCurrentClassLogger().Info("Найдены настройки сервера новостей: " + ServerAddress + " : " + (IsUseProxy ? "с использованием прокси" : ""));
				}
			}
			catch(Exception e) {
				LogManager.GetCurrentClassLogger().Error(e);
			}
			//Если параметров нет, создать и заполнить настройки дефолтными адресами.
			if(AURegistryKey == null) {
				// GetSettings then runs on the freshly created empty key, so the default server
				// address applies.
				LogManager.GetCurrentClassLogger().Error("В реестре не найдена информация о подключении к серверу новостей." +
						  "\r\nСоздание раздела реестра с настройками сервера новостей");
				AURegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
									   .CreateSubKey("SOFTWARE\\WELLETEC\\Welletec.Services\\AU", true);
				GetSettings(AURegistryKey);
			}
		}
		/// <summary>
		/// Взять настройки подключения из ключа реестра
		/// </summary>
		/// <param name="AURegistryKey">Ключ реестра</param>
		public void GetSettings(RegistryKey AURegistryKey) {
			// A missing ServerAddress value falls back to a built-in default address.
			ServerAddress = AURegistryKey.GetValue("ServerAddress", "https://update.example").ToString();
			// Proxy settings sit one level up, and that key is created if absent.
			RegistryKey ProxyKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
								   .CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services");
			// Convert.ToBoolean turns a missing value (null) into false and a nonzero DWORD into
			// true.
			IsUseProxy = Convert.ToBoolean(ProxyKey.GetValue("UseProxy"));
			Proxy = ProxySettings.GetSettings(IsUseProxy, ProxyKey);
		}
		/// <summary>
		/// Проверить соединение с сервером новостей
		/// </summary>
		/// <param name="ServerAddress">Адрес сервера новостей</param>
		/// <param name="AgentID">ID устройства</param>
		/// <returns></returns>
		public bool GetConnection(string ServerAddress, string AgentID) {
			HttpWebRequest request = null;
			WebResponse response = null;
			// Create a new 'HttpWebRequest' object to the mentioned URL.
			HTTPError = null;
			bool IsConnection = false;
			try {
				// An address that is not absolute http or https throws from Create or from the
				// cast; that is not a WebException, so it is only logged and HTTPError stays
				// empty.
				request = (HttpWebRequest)WebRequest.Create(ServerAddress);
				request.Method = "POST";
				request.Proxy = Proxy;
				request.ContentType = "application/x-www-form-urlencoded";
				// Write the required parameters to the request stream.
				using(StreamWriter sw = new StreamWriter(request.GetRequestStream())) {
					// The body is form-encoded by hand: with AgentID "A1" it reads
					// "AgentID=A1&Operation=GetConnection".
					sw.Write("AgentID=" + AgentID + "&");
					sw.Write("Operation=GetConnection");
					sw.Flush();
					sw.Close();
				}
				// The handler joins the process-wide ServicePointManager list before GetResponse
				// and is removed in finally, so repeated calls do not pile up handlers.
				ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
				response = request.GetResponse();
				using(Stream rs = response.GetResponseStream()) {
					using(StreamReader sr = new StreamReader(rs)) {
						// The body is read and discarded; reaching this point after a response is
						// what counts as a connection.
						sr.ReadToEnd();
						// Close the response.
						IsConnection = true;
					}
				}
			}
			catch(System.Net.WebException we) {
				LogManager.GetCurrentClassLogger().Error(we);
				// Only WebException text reaches HTTPError and so the error toast; other failures
				// leave it null and just return false.
				HTTPError = we.Message;
			}
			catch(Exception e) {
				LogManager.GetCurrentClassLogger().Error(e);
			}
			finally {
				if(request != null) {
					// Abort after a completed request only releases resources, and it also ends a
					// request cut short by an exception.
					request.Abort();
				}
				if(response != null) {
					response.Close();
				}
				ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
			}
			return IsConnection;
		}
		public bool ValidateServerCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
			// Accepts the certificate only when the platform reports no policy errors.
			if(sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Получить список имен файлов новостей
		/// </summary>
		/// <param name="ServerAddress"> Адрес сервера новостей</param>
		/// <param name="AgentID"> ID устройства для обращения к серверу новостей</param>
		/// <returns> Список имен файлов новостей; в случае сетевого сбоя - пустой список</returns>
		public List<string> GetNewsHeaders(string ServerAddress, string AgentID) {
			List<string> headers = new List<string>();
			// Cleared first, so afterwards HTTPError reports only this request.
			HTTPError = null;
			try {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerAddress);
				request.Method = "POST";
				request.Proxy = Proxy;
				request.ContentType = "application/x-www-form-urlencoded";
				// Write the required parameters to the request stream.
				using(StreamWriter sw = new StreamWriter(request.GetRequestStream())) {
					sw.Write("AgentID=" + AgentID + "&");
					sw.Write("Operation=GetNews");
					sw.Flush();
					sw.Close();
					ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
					// Do the request to get the response.
					WebResponse response = request.GetResponse();
					// Read the response.
					try {
						// ContentLength 0 yields an empty list, while -1, meaning no length was
						// sent, still reads the body.
						if(response.ContentLength != 0) {
							using(Stream rs = response.GetResponseStream()) {
								using(StreamReader sr = new StreamReader(rs)) {
									string data = sr.ReadToEnd();
									// Paths arrive as one string separated by '*':
									// "a/x.json*b/y.json" gives two entries.
									foreach(string header in data.Split('*')) {
										headers.Add(header);
									}
								}
							}
						}
					}
					catch(Exception e) {
						LogManager.GetCurrentClassLogger().Error(e);
						// Read failures go into HTTPError and the list stays empty, which also
						// stops pruning in GetWhatsNewModel.
						HTTPError = e.Message;
					}
					finally {
						// Close the response.
						if(response != null) {
							response.Close();
						}
						ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
					}
				}
			}
			catch(Exception e) {
				LogManager.GetCurrentClassLogger().Error(e);
				// Failures in building or sending the request, such as an invalid address or a
				// refused connection, end here with the same effect.
				HTTPError = e.Message;
			}
			return headers;
		}
		/// <summary>
		/// Получить Json-файлы с новостями с сервера новостей
		/// </summary>
		/// <param name="NewsFileURI"> Адрес файла новости с сервера новостей</param>
		/// <param name="NewsFileLocal"> Локальная ссылка на файл</param>
		/// <returns> Статус выполнения</returns>
		public bool GetNewsFile(string NewsFileURI, FileInfo NewsFileLocal) {
			// Create a new request to the URL.
			WebResponse response = null;
			bool IsNewsFileDownloaded = false;
			try {
				// Here the handler is attached before the request is created, and it is removed in
				// finally as in the other calls.
				ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(NewsFileURI);
				request.Method = "GET";
				request.Proxy = Proxy;
				request.ContentType = "application/x-www-form-urlencoded";
				// Do the request to get the response.
				response = request.GetResponse();
				using(Stream rs = response.GetResponseStream()) {
					// A local copy whose length equals ContentLength is treated as unchanged, so
					// the download is skipped and true is returned.
					if(NewsFileLocal.Exists && response.ContentLength == NewsFileLocal.Length) {
						return true;
					}
					// The buffer holds the full length when it is known and below 10240000 bytes,
					// otherwise 10240000: a 2048-byte file gets a 2048-byte buffer, and an unknown
					// length (-1) gets the cap.
					Byte[] buffer = new Byte[response.ContentLength >= 0 && response.ContentLength < 10240000 ? response.ContentLength : 10240000];
					long ByteCounter = 0;
					int bytecount = buffer.Length;
					try {
						// FileMode.Create truncates any older copy before writing.
						using(FileStream fileStream = new FileStream(NewsFileLocal.FullName, FileMode.Create)) {
							// With a known length the loop stops at that byte count; with -1 it
							// runs until Read returns 0.
							while(response.ContentLength < 0 || ByteCounter < response.ContentLength) {
								int dataWasRead = rs.Read(buffer, 0, bytecount);
								if(dataWasRead == 0) {
									break;
								}
								fileStream.Write(buffer, 0, dataWasRead);
								ByteCounter += dataWasRead;
							}
						}
						// Set only when the read loop and the file close complete without
						// throwing.
						IsNewsFileDownloaded = true;
					}
					catch(Exception e) {
						LogManager.GetCurrentClassLogger().Error(e);
					}
				}
			}
			catch(Exception e) {
				LogManager.GetCurrentClassLogger().Error(e);
			}
			finally {
				// Close the response.
				if(response != null) {
					response.Close();
				}
				ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
			}
			return IsNewsFileDownloaded;
		}
	}
	/// <summary>
	/// A single bindable news item, where each property setter raises PropertyChanged.
	/// </summary>
	public class WhatsNew : INotifyPropertyChanged {
		#region NotifyPropertyChanged 
		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
			if(PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
		#region Свойства
		private string title;
		/// <summary>
		/// Заголовок новости
		/// </summary>
		public string Title {
			get {
				return title;
			}
			set {
				title = value;
				NotifyPropertyChanged();
			}
		}
		private DateTime creationtime;
		/// <summary>
		/// Время создания новости
		/// </summary>
		public DateTime CreationTime {
			get {
				return creationtime;
			}
			set {
				creationtime = value;
				NotifyPropertyChanged();
			}
		}
		private NewsContentType contenttype;
		/// <summary>
		/// Тип контента новости
		/// </summary>
		public NewsContentType ContentType {
			get {
				return contenttype;
			}
			set {
				contenttype = value;
				NotifyPropertyChanged();
			}
		}
		private string body;
		/// <summary>
		/// Тело новости
		/// </summary>
		public string Body {
			get {
				return body;
			}
			set {
				body = value;
				NotifyPropertyChanged();
			}
		}
		private string link;
		/// <summary>
		/// Ссылка, если есть
		/// </summary>
		public string Link {
			get {
				return link;
			}
			set {
				link = value;
				NotifyPropertyChanged();
			}
		}
		/// <summary>
		/// Backs IsLatest, which the model sets from the seen-names cache rather than from JSON
		/// (hence JsonIgnore); the control clears it on mouse enter.
		/// </summary>
		private bool islatest;
		/// <summary>
		/// Признак непросмотра новости
		/// </summary>
		[JsonIgnore]
		public bool IsLatest {
			get {
				return islatest;
			}
			set {
				islatest = value;
				NotifyPropertyChanged();
			}
		}
		#endregion
		public WhatsNew() {

		}
		/// <summary>
		/// Fills all fields through the notifying setters and returns this, so it can be chained
		/// directly after new.
		/// </summary>
		public WhatsNew GetWhatsNew(string Title,
								    DateTime CreationTime,
									NewsContentType ContentType,
									string Body,
									string Link) {
			this.Title = Title;
			this.CreationTime = CreationTime;
			this.ContentType = ContentType;
			this.Body = Body;
			this.Link = Link;
			return this;
		}
	}
	/// <summary>
	/// Тип содержимого для JSON-элемента "contenttype"
	/// </summary>
	public enum NewsContentType {
		/// <summary>
		/// JSON "text/plain" maps here once '/' is replaced with '_'; any other value fails in
		/// Enum.Parse.
		/// </summary>
		text_plain
	}
	/// <summary>
	/// Преобразователь даты, переопределение метода IsoDateTimeConverter
	/// </summary>
	public class CustomDateTimeConverter : Newtonsoft.Json.Converters.IsoDateTimeConverter {
		/// <summary>
		/// Переустановка формата даты
		/// </summary>
		public CustomDateTimeConverter() {
			// The pattern is a two-digit day, two-digit month, four-digit year, 24-hour time and a
			// UTC offset such as +03:00, the same pattern WhatsNewConverter parses.
			base.DateTimeFormat = "dd.MM.yyyy HH:mm zzz";
		}
	}
	/// <summary>
	/// Base for converters that build an object from a fully loaded JObject; CanWrite is false, so
	/// serialization never goes through it.
	/// </summary>
	public abstract class JsonCreationConverter<T> : JsonConverter {
		protected abstract T Create(Type objectType, Newtonsoft.Json.Linq.JObject jObject);
		public override bool CanConvert(Type objectType) {
			return typeof(T).IsAssignableFrom(objectType);
		}
		public override bool CanWrite {
			get {
				return false;
			}
		}
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
			// The whole object is loaded first, so Create can read fields in any order.
			Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Load(reader);
			return Create(objectType, jObject);
		}
	}
	/// <summary>
	/// Конвертер Json в новость, раздел от "JsonCreationConverter", переписан метод создания
	/// </summary>
	public class WhatsNewConverter : JsonCreationConverter<WhatsNew> {
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
			// Not called during serialization because the base reports CanWrite as false.
			throw new NotSupportedException();
		}
		protected override WhatsNew Create(Type objectType, Newtonsoft.Json.Linq.JObject jObject) {
			// Each field is read with SelectTokens(...).First(), so a missing field throws
			// InvalidOperationException, which the loader catches.
			var time = jObject.SelectTokens("CreationTime").First().ToString();
			// Parsed with the invariant culture and this exact pattern; a date in any other shape
			// throws FormatException.
			DateTime CreationTime = DateTime.ParseExact(time, "dd.MM.yyyy HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture);
			// For example, "text/plain" becomes "text_plain"; Enum.Parse is case-sensitive in this
			// call.
			string contType = jObject.SelectTokens("ContentType").First().ToString().Replace('/', '_');
			NewsContentType ContentType = (NewsContentType)Enum.Parse(typeof(NewsContentType), contType);
			return new WhatsNew().GetWhatsNew(jObject.SelectTokens("Title").First().ToString(),
											  CreationTime,
											  ContentType,
											  jObject.SelectTokens("Body").First().ToString(),
											  jObject.SelectTokens("Link").First().ToString());
		}
	}
}
