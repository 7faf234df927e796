using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Welletec.AU.ControlCenter
{
	/// <summary>
	/// A plugin is off while a marker file &lt;PluginID&gt;.off exists in PathToMetaData. The file
	/// holds one line: name, icon symbol, full type name and assembly-qualified name, separated by
	/// tabs.
	/// </summary>
	public class UIPluginManager
	{
		public ObservableCollection<UIPluginContainer> Plugins { get; set; } = new ObservableCollection<UIPluginContainer>();
		public UIPluginManager()
		{
			CreatePluginManagementMetaData();
		}

		/// <summary>
		/// Создание папки, в которой будут храниться файлы управления плагинами
		/// </summary>
		private void CreatePluginManagementMetaData()
		{
			if (!Directory.Exists(PathToMetaData))
			{
				Directory.CreateDirectory(PathToMetaData);
			}
		}

		/// <summary>
		/// For example %LocalAppData%\Welletec.AU.MetaData\Plugin Management\AutoupdatePlugin.off.
		/// </summary>
		private static string PathToMetaData = Path.Combine(
	   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
	   "Welletec.AU.MetaData",
	   "Plugin Management"
	   );

		/// <summary>
		/// Установка встроенного функционала плагина
		/// </summary>
		/// <param name="PluginID">Идентификатор плагина</param>
		/// <param name="OnShowToastNotification">Обработка события высовывающегося сообщения</param>
		public void On(string PluginID, EventHandler<PluginConnector.ToastNotificationEventArgs> OnShowToastNotification)
		{
			//получаем соответствующий плагин
			var container = this[PluginID];

			//если мы находим его в ассоциативном массиве, то активируем его
			if (container != null)
			{
				//создаем папку, в которой храняться спец. файлы управления плагинами, если ее еще нет
				CreatePluginManagementMetaData();
				//определяем путь к файлу состояния плагина
				string filename = Path.Combine(PathToMetaData, PluginID + ".off");

				//если он не существует, то создаем его
				if (!File.Exists(filename))
				{
					// If the marker is missing, one is written from the container, so the read
					// below always has a file to parse.
					using (var fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
					{
						using (var sw = new StreamWriter(fs, Encoding.UTF8))
						{
							sw.WriteLine(container.DisplayName					+ "\t" +
										container.DisplayIconSymbol				+ "\t" + 
										container.PluginType.FullName			+ "\t" +
										container.PluginType.AssemblyQualifiedName);
						}
					}
				}

				#region Чтение контента файла, с последующей его удалением
				try
				{
					// The marker is deleted only once the plugin is built and initialized. If a
					// step throws, the error is logged, the marker stays and the plugin stays off.
					var split = File.ReadAllText(filename).Split('\t');

					var displayName = split[0];
					var displayIconSymbol = split[1];
					var typeName = split[2];
					var assemblyName = split[3].Trim(new char[] { '\n', '\r' }).Split(',')[1].Trim(' ');

					// Only assemblies already loaded are searched; if none matches, First throws
					// and the catch below logs it.
					var pluginAssembly = AppDomain.CurrentDomain.GetAssemblies().First(assembly => assembly.GetName().Name == assemblyName);

					Type type = pluginAssembly.GetType(typeName);

					// A new instance is created. It must be both a UserControl and an IPlugin, and
					// its GetPlugin() result becomes the displayed control.
					UserControl ui = (UserControl)Activator.CreateInstance(type);

					UserControl ui_plugin = ((PluginConnector.IPlugin)ui).GetPlugin();

					PluginConnector.IPlugin plugin_descriptor = (PluginConnector.IPlugin)ui;

					var plugin = new UIPlugin
					{
						PluginID = plugin_descriptor.PluginID,
						DisplayName = plugin_descriptor.DisplayName,
						DisplayIconSymbol = new string((char)plugin_descriptor.DisplayIconCode, 1),
						Description = plugin_descriptor.Description,
						UC = ui_plugin,
						UpdateCommandDescription = plugin_descriptor.UpdateCommandDescription,
						ExpressPanelCommandDescription = plugin_descriptor.ExpressPanelCommandDescription,
						Command3Description = plugin_descriptor.Command3Description,
						Command4Description = plugin_descriptor.Command4Description,
						Command5Description = plugin_descriptor.Command5Description
					};
					container.Plugin = plugin;
					// The handler is subscribed before Initialize so that toasts raised during
					// initialization are received.
					plugin_descriptor.OnShowToastNotification += OnShowToastNotification;

					plugin_descriptor.Initialize();
					File.Delete(filename);
				}
				catch (Exception ex)
				{
					container.Plugin = null;
					LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
				}
				#endregion
			}
		}



		/// <summary>
		/// Выключение встроенного функционала плагина
		/// </summary>
		/// <param name="PluginID">Идентификатор плагина</param>
		public async void Off(string PluginID)
		{
			// Switching off is refused while installer services or Windows Installer are running.
			// The checks run off the UI thread, and the second runs only if the first passes.
			// Being async void, the method returns to the caller at the first await.
			bool isCanOff = !(await System.Threading.Tasks.Task.Run<bool>(() =>
			{
				return PluginConnector.PluginMutex.AreServicesRunning();
			}));

			//если не запущено сервисов установщика
			if (isCanOff) isCanOff = !(await System.Threading.Tasks.Task.Run<bool>(() =>
			{
				return PluginConnector.PluginMutex.IsWindowsInstallerRunning();
			}));

			if (isCanOff)
			{
				//получаем соответствующий плагин
				var container = this[PluginID];
				//если мы находим его в ассоциативном массиве, то отключаем его
				if (container != null)
				{
					//создаем папку, в которой храняться спец. файлы управления плагинами, если ее еще нет
					CreatePluginManagementMetaData();
					//определяем путь к файлу состояния плагина
					string filename = Path.Combine(PathToMetaData, container.PluginID + ".off");
					//создаем файл состояния плагина
					using (var fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
					{
						// The marker is written before Terminate, so the off state persists even
						// if Terminate throws.
						using (var sw = new StreamWriter(fs, Encoding.UTF8))
						{
							sw.WriteLine(container.DisplayName + "\t" +
										container.DisplayIconSymbol + "\t" +
										container.PluginType.FullName + "\t" +
										container.PluginType.AssemblyQualifiedName);
						}
					}

					//освобождаем User Control плагина
					(container.Plugin.UC as PluginConnector.IPlugin).Terminate();
					container.Plugin = null;
				}
			}
			else
			{
				// The refusal is reported as a 10-second warning toast through the notification
				// queue.
				App.NotificationQueue.Enqueue(new ToastNotificationObject
				{
					PluginObject = this[PluginID].Plugin.UC,
					Args = new PluginConnector.ToastNotificationEventArgs(
						PluginID,
						Properties.Resources.Plugin_IsOccupied_Title,
						Properties.Resources.Plugin_IsOccupied_Message,
						TimeSpan.FromSeconds(10),
						PluginConnector.ToastNotificationType.Warning
					)
				});
			}
		}

		/// <summary>
		/// Добавление плагина в список доступных плагинов
		/// </summary>
		/// <param name="NewIPlugin">Новый плагин</param>
		/// <param name="OnShowToastNotification">Обработчик события высовывающего сообщения</param>
		public void Add(PluginConnector.IPlugin NewIPlugin, EventHandler<PluginConnector.ToastNotificationEventArgs> OnShowToastNotification, bool IsUnswitchable = false, bool enabled=true)
		{
			//добавляем плагин в список без реализации, если плагин уже выключен и его НЕЛЬЗЯ включить сразу же
			if (Exists(NewIPlugin))
			{
				// The marker exists, so the container is added without an instance; GetPlugin() is
				// still called, but only to record the type.
				Plugins.Add(new UIPluginContainer()
				{
					PluginID = NewIPlugin.PluginID,
					DisplayName = NewIPlugin.DisplayName,
					DisplayIconSymbol = new string((char)NewIPlugin.DisplayIconCode, 1),
					PluginType = NewIPlugin.GetPlugin().GetType(),
					Plugin = null,
					IsUnswitchable = IsUnswitchable,
					Enabled = enabled
				});
			}
			//добавляем плагин в список с реализацией, если плагин включен и его можно отключить
			else
			{
				//получаем визуальный компонент плагина и устанавливаем оформление
				UserControl plugin = NewIPlugin.GetPlugin();
				Plugins.Add(new UIPluginContainer()
				{
					PluginID = NewIPlugin.PluginID,
					DisplayName = NewIPlugin.DisplayName,
					DisplayIconSymbol = new string((char)NewIPlugin.DisplayIconCode, 1),
					PluginType = NewIPlugin.GetPlugin().GetType(),
					Plugin = new UIPlugin
					{
						PluginID = NewIPlugin.PluginID,
						DisplayName = NewIPlugin.DisplayName,
						DisplayIconSymbol = new string((char)NewIPlugin.DisplayIconCode, 1),
						Description = NewIPlugin.Description,
						UC = plugin,
						UpdateCommandDescription = NewIPlugin.UpdateCommandDescription,
						ExpressPanelCommandDescription = NewIPlugin.ExpressPanelCommandDescription,
						Command3Description = NewIPlugin.Command3Description,
						Command4Description = NewIPlugin.Command4Description,
						Command5Description = NewIPlugin.Command5Description
					},
					IsUnswitchable = IsUnswitchable,
					Enabled = enabled
				});
				// The handler is subscribed before Initialize, as in On.
				NewIPlugin.OnShowToastNotification += OnShowToastNotification;
				NewIPlugin.Initialize();

			}

		}

		/// <summary>
		/// Получение списка включенных встроенных плагинов
		/// </summary>
		/// <returns></returns>
		public List<UIPlugin> GetActivePlugins()
		{
			return Plugins.Where(c => c.On).Select(c => c.Plugin).ToList();
		}

		/// <summary>
		/// Проверка существования плагина в каталоге плагинов
		/// </summary>
		/// <param name="Plugin">Проверяемый плагин</param>
		/// <returns></returns>
		public bool Exists(PluginConnector.IPlugin Plugin)
		{
			CreatePluginManagementMetaData();
			// Returns true when the off marker exists, i.e. when the plugin is switched off; the
			// plugin list is not consulted.
			return File.Exists(Path.Combine(PathToMetaData, Plugin.PluginID + ".off"));
		}

		/// <summary>
		/// Получение плагина по его ID
		/// </summary>
		/// <param name="ID">Проверяемый ID</param>
		/// <returns></returns>
		public UIPluginContainer this[string ID]
		{
			get
			{
				UIPluginContainer container;
				try
				{
					// With duplicate IDs the first wins; when none matches, First throws and null
					// is returned.
					container = Plugins.First(c => c.PluginID == ID);
				}
				catch
				{
					container = null;
				}
				return container;
			}
		}


		/// <summary>
		/// Реконфигурация типов данных, предоставленных плагинами
		/// </summary>
		/// <param name="assemblyQualifiedName">Восстанавливаемый тип плагина</param>
		/// <param name="throwOnError">Выкидывать ли исключения при ошибке на случае некорректной работы с самой библиотекой плагинов</param>
		/// <param name="referencedAssemblies">Ссылочные сборки для восстановления класса</param>
		/// <returns>Возвращается восстановленный тип</returns>
		public static Type ReconstructType(string assemblyQualifiedName, bool throwOnError = true, params Assembly[] referencedAssemblies)
		{
			foreach (Assembly assembly in referencedAssemblies)
			{
				string name = assemblyQualifiedName.Replace(", " + assembly.FullName, "");
				Type type = assembly.GetType(name, false);
				if (type != null)
					return type;
			}
			if (assemblyQualifiedName.Contains("[["))
			{
				Type type = ConstructGenericType(assemblyQualifiedName, throwOnError, referencedAssemblies);
				if (type != null)
					return type;
			}
			else
			{
				Type type = Type.GetType(assemblyQualifiedName, false);
				if (type != null)
					return type;
			}
			if (throwOnError)
				throw new Exception("The type \"" + assemblyQualifiedName + "\" cannot be found in referenced assemblies.");
			return null;
		}

		private static Type ConstructGenericType(string assemblyQualifiedName, bool throwOnError = true, params Assembly[] referencedAssemblies)
		{
			// count is a single digit, so types with ten or more generic arguments do not match.
			// For "List`1[[System.Int32, mscorlib, ...]], mscorlib, ...", name is List, count is 1
			// and subtypes is "[System.Int32, mscorlib, ...]".
			Regex reGenericType = new Regex(@"^(?<name>\w+(\.\w+)*)`(?<count>\d)\[(?<subtypes>\[.*\])\](, (?<assembly>\w+(\.\w+)*)[\w\s,=\.]+)$?", RegexOptions.ExplicitCapture | RegexOptions.Singleline);
			Match match = reGenericType.Match(assemblyQualifiedName);
			if (!match.Success)
			{
				if (!throwOnError)
					return null;
				else
					throw new Exception("Unable to parse the type's assembly qualified name: " + assemblyQualifiedName);
			}
			string name = match.Groups["name"].Value;
			int count = int.Parse(match.Groups["count"].Value);
			string assembly = match.Groups["assembly"].Value;
			string subtypes = match.Groups["subtypes"].Value;

			name += string.Format("`{0}", count);
			// The generic definition is looked up by name in referencedAssemblies, the calling
			// assembly and mscorlib, then in the assembly its qualified name gives.
			Type type = ReconstructType(name, false, referencedAssemblies) ?? ReconstructType(name + ", " + assembly, throwOnError);
			if (type == null)
				return null;

			List<string> subtypeNames = new List<string>();
			int start = 0;
			// Splits top-level arguments by bracket depth. "[A, x],[B[[C]], y]" yields "A, x" and
			// "B[[C]], y", with the outer brackets removed by the Substring.
			while (start < subtypes.Length && subtypes[start] == '[')
			{
				int idx = start;
				int nested = 0;
				do
				{
					switch (subtypes[idx++])
					{
						case '[': nested++; break;
						case ']': nested--; break;
					}
				} while (nested > 0 && idx < subtypes.Length);
				// With unbalanced brackets nothing is added, start reaches the end, and the count
				// check below throws even when throwOnError is false.
				if (nested == 0)
				{
					subtypeNames.Add(subtypes.Substring(start + 1, idx - start - 2));
					if (idx < subtypes.Length && subtypes[idx] == ',')
						idx++;
				}
				start = idx;
				count--;
			}
			if (count != 0)
				throw new Exception("Generic type argument count mismatch! Type name: " + assemblyQualifiedName);
			Type[] subTypes = new Type[subtypeNames.Count];
			for (int i = 0; i < subTypes.Length; i++)
			{
				try
				{
					// Recursive, so the arguments may themselves be generic.
					subTypes[i] = ReconstructType(subtypeNames[i], throwOnError, referencedAssemblies);
					if (subTypes[i] == null)
						return null;
				}
				catch (Exception ex)
				{
					// The index in the message is 1-based.
					throw new Exception(
						string.Format(
							"Unable to reconstruct generic type. Failed on creating the type argument {0}: {1}. Error message: {2}",
							i + 1, subtypeNames[i], ex.Message));
				}
			}

			type = type.MakeGenericType(subTypes);
			return type;
		}
	}
}
