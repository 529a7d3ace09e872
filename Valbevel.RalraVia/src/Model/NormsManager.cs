/*
 * Runs the external estimating application as a child process and switches Revit into a view mode
 * while it is open. One shared instance holds the UI application, the context mode panel, the
 * child process, a watcher on the temp folder read from the registry, and an ExternalEvent.
 * StartSmetaProcess must run first: it sets _uiApp, creates the event and the watcher, starts the
 * child and disables Revit's main window. When an .ids file appears, the event is raised so
 * SmetaViewModeHandler runs in Revit's API context. ShowElements reads that file, selects and
 * shows the listed elements and brings Revit forward. A named system event signals the child back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
// Когда надо показать приложение 5Д - используется этот класс для работы с ним

using System.Windows;
using System.Windows.Media;

namespace Valbevel.RalraVia.Model
{
	public class NormsManager
	{
		/// <summary>
		/// Created eagerly by the static initializer; all the state below lives on this one
		/// instance.
		/// </summary>
		private static NormsManager _instance = new NormsManager();
		public static NormsManager Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// Set by StartSmetaProcess; the members that use it assume that call has already run.
		/// </summary>
		private UIApplication _uiApp;
		private Autodesk.Revit.UI.RibbonPanel _modePanel;
		private Process _smetaProcess;
		private FileSystemWatcher _idsWatcher;
		private SmetaViewModeHandler _handler = null;
		private ExternalEvent _externalEvent = null;

		#region Вспомогательные методы для работы с лентой

		/// <summary>
		/// Выполняет действие action с лентой в UI-потоке
		/// </summary>
		/// <param name="ribbonAction"></param>
		private void SafeRibbonAccess(Action ribbonAction)
		{
			// Ribbon objects belong to the dispatcher's thread. When called from a watcher or
			// process-exit callback, the action is invoked synchronously on that thread instead.
			RibbonControl ribbon = ComponentManager.Ribbon;

			if (ribbon.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
			{
				ribbonAction();
			}
			else
			{
				ribbon.Dispatcher.Invoke(ribbonAction);
			}
		}
		#endregion


	/// <summary>
	/// Панель инструментов, которая раскрывается во время режима просмотра
	/// </summary>
	public Autodesk.Revit.UI.RibbonPanel ContextModePanel
		{
			// Setter only. It must be assigned before any view-mode change, because
			// UpdatePanelsForViewMode and UpdateRibbonForViewMode read _modePanel. The panel
			// starts hidden, and its match in the norms tab gets a gradient title bar.
			set
			{
				_modePanel = value;
				_modePanel.Visible = false;


				// изменяем (UI) на главном потоке
				SafeRibbonAccess(() =>
				{
					// нужно сделать контекстную вкладку
					foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
					{
						if (tab.AutomationName == ExternalApplication.NormsTabName)
						{
							foreach (var panel in tab.Panels)
							{
								if (panel.Source.AutomationName == _modePanel.Name)
								{
									// Vertical gradient from (0,0) to (0,1), running from white at
									// the top to light green at the bottom.
									LinearGradientBrush myLinearGradientBrush = new LinearGradientBrush
									{
										StartPoint = new System.Windows.Point(0, 0),
										EndPoint = new System.Windows.Point(0, 1)
									};
									myLinearGradientBrush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
									myLinearGradientBrush.GradientStops.Add(new GradientStop(Colors.LightGreen, 1.0));
									panel.CustomPanelTitleBarBackground = myLinearGradientBrush;
								}
							}
						}
					}
				});
			}
		}

		public static void ActivateRibbonTabSmeta()
		{
			Instance.SafeRibbonAccess(() =>
			{
				foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
				{
					if (tab.AutomationName == ExternalApplication.NormsTabName)
					{
						tab.IsActive = true;
						break;
					}
				}
			});
		}

		/// <summary>
		/// One-shot handler: it removes itself, so the tab is activated once per entry into view
		/// mode, at the next idle moment.
		/// </summary>
		private void UIControlledApplicationIdling(object sender, IdlingEventArgs e)
		{
			ActivateRibbonTabSmeta();
			_uiApp.Idling -= UIControlledApplicationIdling;
		}

		/// <summary>
		/// A file written under another name and then renamed to .ids raises Renamed rather than
		/// Created, so both handlers raise the external event.
		/// </summary>
		private void IdsWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			_externalEvent?.Raise();
		}

		// При обновлении файла ids возбуждаем событие
		private void OnIdsFileCreated(object sender, FileSystemEventArgs e)
		{
			_externalEvent?.Raise();
		}

		/// <summary>
		/// Вход в режим просмотра элементов (для сметчика)
		/// Старт процесса приложения 5Д 
		/// </summary>
		public bool StartSmetaProcess(UIApplication uiApp)
		{
			_uiApp = uiApp;

			_handler = new SmetaViewModeHandler();
			// A new handler and event are made on every start; the earlier event is disposed.
			_externalEvent?.Dispose();
			_externalEvent = ExternalEvent.Create(_handler);

			bool bRes = false;
			try
			{
				string extAppPath = RegistryTools.GetServerPathFromRegistry();
				if (String.IsNullOrEmpty(extAppPath))
					return bRes;

				string tempPath = RegistryTools.GetTempPathFromRegistry();

				_idsWatcher?.Dispose();
				// Watches only *.ids files in the temp folder from the registry; the handlers are
				// attached right below.
				_idsWatcher = new FileSystemWatcher(tempPath, "*.ids")
				{
					EnableRaisingEvents = true,
					NotifyFilter = NotifyFilters.FileName |
										NotifyFilters.DirectoryName |
										NotifyFilters.Attributes |
										NotifyFilters.Size |
										NotifyFilters.LastWrite |
										NotifyFilters.LastAccess |
										NotifyFilters.CreationTime |
										 NotifyFilters.Security
				};
				_idsWatcher.Created += OnIdsFileCreated;
				_idsWatcher.Renamed += IdsWatcher_Renamed;

				if (System.Diagnostics.Process.GetCurrentProcess() == null)
					return bRes;

				if (_uiApp.MainWindowHandle == IntPtr.Zero)
					return bRes;

				// Запускаем внешний процесс
				_smetaProcess = new Process();
				_smetaProcess.StartInfo.FileName = extAppPath;
				_smetaProcess.StartInfo.Arguments = $"{Path.GetFileName("?")} {_uiApp.MainWindowHandle} Revit";
				// Exited is raised only when EnableRaisingEvents is true.
				_smetaProcess.EnableRaisingEvents = true;
				_smetaProcess.Exited += OnSmetaProcessExited;

				// Запуск дочернего процесса
				bRes = _smetaProcess.Start();
				// Records the document whose norms are being set; OnSmetaProcessExited clears it
				// again.
				ExternalApplication.DocumentIdModuleSetNorms = _uiApp.ActiveUIDocument.Document.GetOrCreateDocumentId();

				// Revit's main window stays disabled while the child runs. It is enabled again by
				// OnStartViewMode, by the child's exit, or by a start failure.
				Helper.EnableWindow(_uiApp.MainWindowHandle, false);
			}
			catch
			{
				bRes = false;
				// Any failure while starting enables the window again, so Revit is not left
				// disabled.
				Helper.EnableWindow(_uiApp.MainWindowHandle, true);
			}
			return bRes;
		}

		/// <summary>
		/// Обработчик события завершения процесса приложения 5Д
		/// </summary>
		private void OnSmetaProcessExited(object sender, EventArgs e)
		{
			// Exited arrives on a worker thread; ribbon work goes through SafeRibbonAccess, which
			// UpdatePanelsForViewMode also uses.
			ExternalApplication.DocumentIdModuleSetNorms = string.Empty;
			Helper.EnableWindow(_uiApp.MainWindowHandle, true);
			UpdatePanelsForViewMode(false);
			
			SafeRibbonAccess(() =>
			{
				ExternalApplication.Instance.UpdateUI(Instance._uiApp.ActiveUIDocument.Document);
			});
			Reset();
		}

			/// <summary>
			/// Вход в режим просмотра элементов (для сметчика)
			/// </summary>
		public void OnStartViewMode()
		{
			// Enables Revit again so the user can inspect elements while the child stays open.
			Helper.EnableWindow(_uiApp.MainWindowHandle, true);
			UpdatePanelsForViewMode(true);
		}


		/// <summary>
		/// Выход из режима просмотра элементов
		/// </summary>
		public void OnStopViewMode()
		{ 
			UpdatePanelsForViewMode(false);

			SafeRibbonAccess(() =>
			{
				ExternalApplication.Instance.UpdateUI(Instance._uiApp.ActiveUIDocument.Document);
			});

			// Signals the child through the named event once view mode has ended.
			SendEventExternalApp();
		}

		// сброс
		private void Reset()
		{
			// Close releases the process handle; it does not end the child.
			_smetaProcess?.Close();
			_smetaProcess = null;
		}

		/// <summary>
		/// Изменяем видимость панелей ревита при входе - выходе в режим просмотра
		/// </summary>
		/// <param name="viewMode"></param>
		private void UpdateRibbonForViewMode(bool viewMode)
		{
			// In view mode, every tab other than the norms tab and the one named Вид is disabled.
			// In the norms tab, every non-empty panel except the two mode panels is hidden.
			// Leaving view mode reverses both. The panel named Tools.ModePanelName is hidden in
			// both cases, and _modePanel is handled by the caller.
			foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
			{
					// если наша вкладка
					if (tab.AutomationName == ExternalApplication.NormsTabName)
					{
						foreach (Autodesk.Windows.RibbonPanel ribbonPanel in tab.Panels)
						{
							// The mode panel is always hidden here, in both modes.
							if (Tools.ModePanelName == ribbonPanel.Source.AutomationName)
								ribbonPanel.IsVisible = false;
							else if (ribbonPanel.Source.AutomationName != _modePanel.Name)
							{
								if (ribbonPanel.Source.Items.Any())
									ribbonPanel.IsVisible = !viewMode;
							}
						}
					}
					else if (tab.AutomationName != "Вид")
					{
						//контекстный режим показа
						tab.IsEnabled = !viewMode;
					}
			}
		}

		/// <summary>
		/// Passes false, giving the normal ribbon layout with the context panel hidden; ShowRibbon
		/// passes true.
		/// </summary>
		public void HideRibbon()
		{
			UpdatePanelsForViewMode(false);
		}

		public void ShowRibbon()
		{
			UpdatePanelsForViewMode(true);
		}

		/// <summary>
		/// Показываем или нет контекстную панель для входа в режим Просмотра
		/// </summary>
		/// <param name="viewMode"></param>
		private void UpdatePanelsForViewMode(bool viewMode)
		{
			if (viewMode)
			{
				// Each entry into view mode subscribes the one-shot idle handler that activates
				// the norms tab.
				_uiApp.Idling += UIControlledApplicationIdling;
			}

			SafeRibbonAccess(() =>
			{
				_modePanel.Visible = viewMode;
				UpdateRibbonForViewMode(viewMode);
			});
		}

		/// <summary>
		/// Удаление временного файла IDS
		/// </summary>
		private static void RemoveIdsTemp(string fileIdsPath)
		{
			try
			{
				// A failed delete is logged and swallowed, so showing the elements still goes
				// ahead.
				File.Delete(fileIdsPath);
			}
			catch (Exception ex)
			{
				Logger.ErrorException("NormsSetter.RemoveIdsTemp", "Ошибка при попытке удаления временного ids-файла", ex);
			}
		}

		/// <summary>
		/// Отправка события модулю назначения норм
		/// </summary>
		/// <returns></returns>
		public static bool SendEventExternalApp()
		{
			// If any step (open, set or close) fails, the result becomes false and a single
			// message is shown.
			bool bRes = true;

			// Открытие события
			IntPtr hEvent = Helper.OpenEvent(Helper.EVENT_MODIFY_STATE, false, "Valbevel_5D_Event0");

			if (hEvent == IntPtr.Zero)
				bRes = false;

			// Передача события
			if (!Helper.SetEvent(hEvent))
				bRes = false;

			// Закрытие дескриптора события
			if (!Helper.CloseHandle(hEvent))
				bRes = false;

			if (!bRes)
				System.Windows.MessageBox.Show("Нет доступа к модулю назначения сметных норм!", "Просмотр элементов", MessageBoxButton.OK, MessageBoxImage.Information);

			return bRes;
		}

		/// <summary>
		/// Показать элементы выбранные в 5D
		/// </summary>
		public void ShowElements()
		{
			bool bRes = false;
			bool bHaveElementsToShow = false;

			IntPtr hWnd = _uiApp.MainWindowHandle;
			// When Revit reports no main window handle, the child is signalled first, and if that
			// fails the method returns without reading the ids file.
			if (hWnd == IntPtr.Zero && !SendEventExternalApp())
				{
					return;
				}

			// Получаем название файла ids
			string fileIdsPath = Path.Combine(RegistryTools.GetTempPathFromRegistry(), System.Environment.MachineName + " # " + System.Environment.UserName + ".ids");

			List<ElementId> idsCollection = null; 
			List<Reference> idsDocFullCollection = null;
			List<Reference> idsFullCollection = null;
			// The ids file name is built from the machine and user names. When the file exists it
			// is read and then deleted, so the same list is not processed twice.
			if (System.IO.File.Exists(fileIdsPath))
			{
				// ByDoc получили референсы с качественным обьектом
				idsFullCollection = SelectionUtils.GetReferencesFromFile(fileIdsPath, _uiApp.ActiveUIDocument.Document, out idsDocFullCollection, out idsCollection);

				RemoveIdsTemp(fileIdsPath);
				// An empty id list shows a message and signals the child again instead of changing
				// the selection.
				if (idsCollection.Count > 0)
				{
					bHaveElementsToShow = true;
				}
				else
				{
					Logger.Info("NormsSetter.RunWaitExternalApp", string.Format("Просмотр элементов. Не удалось паказать элементы."));
					System.Windows.MessageBox.Show("Не удалось показать элементы!", "Просмотр элементов", MessageBoxButton.OK, MessageBoxImage.Information);
					SendEventExternalApp();
				}
			}

			if (bHaveElementsToShow)
			{
				// References are used when both reference lists are non-empty. Otherwise plain
				// element ids are selected and the stored reference selection is cleared.
				if (idsFullCollection?.Count > 0 && idsDocFullCollection?.Count > 0)
				{
					_uiApp.ActiveUIDocument.Selection.SetReferences(idsFullCollection);
					ExternalApplication.ActiveReferenceSelectionInViewMode = idsFullCollection;
				}
				else
				{
					_uiApp.ActiveUIDocument.Selection.SetElementIds(idsCollection);
					ExternalApplication.ActiveSelectionInViewMode = idsCollection;
					ExternalApplication.ActiveReferenceSelectionInViewMode = null;
				}


					// Shows the elements by id whichever form of selection was set.
					_uiApp.ActiveUIDocument.ShowElements(idsCollection);
			}

			// Falls back to the current process's main window when the UI application reported
			// none.
			if (hWnd == IntPtr.Zero)
			{
				Process p = System.Diagnostics.Process.GetCurrentProcess();
				if (p != null)
					hWnd = p.MainWindowHandle;
			}

			if (hWnd != IntPtr.Zero)
			{
				// A minimized window is restored, otherwise it is just shown, and then it is
				// brought to the foreground.
				Helper.ShowWindow(hWnd, Helper.IsIconic(hWnd) ? Helper.SW_RESTORE : Helper.SW_SHOW);
				Helper.SetForegroundWindow(hWnd);
			}

			if (!bHaveElementsToShow)
			{
				Logger.Info("NormsSetter.RunWaitExternalApp", string.Format("Работа с модулем назначения сметных норм завершена. Код выхода {0}", bRes));
			}
			else
			{
				Logger.Info("NormsSetter.RunWaitExternalApp", string.Format("Работа с модулем назначения сметных норм прервана для просмотра элементов в Revit"));
			}
		}

		#region IDisposable members

		/// <summary>
		/// Handlers are detached before each object is released, so no late callback reaches
		/// released state. Errors are logged, not thrown, and closing the process handle leaves the
		/// child running.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (_idsWatcher != null)
				{
					_idsWatcher.EnableRaisingEvents = false;
					_idsWatcher.Created -= OnIdsFileCreated;
					_idsWatcher.Renamed -= IdsWatcher_Renamed;
					_idsWatcher.Dispose();
					_idsWatcher = null;
				}
			
				if (_externalEvent != null)
				{
					_externalEvent.Dispose();
					_externalEvent = null;
				}
				if (_smetaProcess != null)
				{
					_smetaProcess.Exited -= OnSmetaProcessExited;
					_smetaProcess.Close();
					_smetaProcess = null;
				}

				if (_uiApp != null)
				{
					_uiApp.Idling -= UIControlledApplicationIdling;
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorException("NormsManager.Dispose", "Ошибка при освобождении ресурсов", ex);
			}
		}
		#endregion
	}
}
