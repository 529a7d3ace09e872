/*
 * Brings the plugin settings and the estimate-norm data stored on a Revit document up to the
 * current schema versions. Each public entry point compares the document's stored version with the
 * repository's current one. If they match, nothing is done. An older document is upgraded, and a
 * newer one gets an error message and a false result. The stored version is rewritten only after a
 * successful upgrade. For norms, the NormsUpdater is suspended while elements still carrying the
 * old schema are collected and rewritten in one transaction. A progress dialog is shown when there
 * are more than 100 such elements.
 */
using System;
using System.Windows;
using System.Linq;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.Utils
{
	/// <summary>Обновление схем сметных норм</summary>
	internal class NormsUpgrader
	{
		/// <summary>
		/// Filled in by DoUpgrade when it returns null and read by TryToUpgradeNorms to show the
		/// error. It is never cleared, so its text only means something right after a null result.
		/// </summary>
		private string _lastErrorMessage = string.Empty;

		/// <summary>
		/// With 101 matching elements the progress dialog is shown; with 100 the upgrade runs
		/// without it.
		/// </summary>
		private const int _thresholdStepsCount = 100;
		private const string _unableDowngradeError = "Необходимо обновление программы 'Гектор: 5D Смета'!\n\nВ проекте присутствуют элементы, созданные в более новой версии программы. \nКоманды на вкладке 'Сметная информация' будут недоступны для данного проекта.";

		private Document _document;
		private NormsUpdater _updater;
		/// <summary>
		/// Set by ProcessElementsUpgrade and read by DoUpgrade, so DoUpgrade relies on
		/// ProcessElementsUpgrade having built it first.
		/// </summary>
		private FilteredElementCollector _currentCollector;

		public NormsUpgrader(Document revitDoc, NormsUpdater normsUpdater)
		{
			_document = revitDoc;
			_updater = normsUpdater;
		}


		/// <summary>Обновление схемы настроек плагина</summary>
		/// <returns> False - произошла ошибка при обновлении, дальнейшее продолжение работы программы не возможно </returns>
		public bool UpgradeSettings()
		{
			int currentVersion = SettingsSchemaRepository.CurrentVersion;
			int documentVersion = _document.GetSettingsVersion();
			if (documentVersion == currentVersion)
			{
				return true;
			}

			// If this fails, the stored version stays as it was, so the next call tries the
			// upgrade again.
			bool isUpgraded = TryToUpgradeSettings(currentVersion, documentVersion);
			if (isUpgraded)
			{
				_document.SetSettingsVersion(currentVersion);
			}

			return isUpgraded;
		}

		/// <summary>Обновление схемы сметных норм</summary>
		/// <returns> False - обновление не выполнено (ошибка или отмена пользователем) </returns>
		public bool UpgradeNorms()
		{
			int currentVersion = NormsSchemaRepository.CurrentVersion;
			int documentVersion = _document.GetNormsVersion();
			if (documentVersion == currentVersion)
			{
				return true;
			}

			// Null means an error and false means the user cancelled; GetValueOrDefault turns both
			// into false for the caller.
			bool? isUpgraded = TryToUpgradeNorms(currentVersion, documentVersion);
			if (isUpgraded == true)
			{
				_document.SetNormsVersion(currentVersion);
			}

			return isUpgraded.GetValueOrDefault();
		}

		private bool TryToUpgradeSettings(int currentVersion, int documentVersion)
		{
			// A negative stored version counts as success without running any upgrade, and
			// UpgradeSettings then stamps the current version.
			if (documentVersion < 0)
			{
				return true;
			}

			bool result = true;
			if (documentVersion < currentVersion)
			{
				try
				{
					Logger.Debug($"Начинаем обновление настроек с версии {documentVersion} до версии {currentVersion}");
					// A single call upgrades the settings no matter how many versions apart the
					// document and the program are.
					_document.UpgradeSettings();
					Logger.Debug("Обновление настроек выполнено успешно");
				}
				catch (Exception ex)
				{
					Logger.ErrorException("NormsUpdater.TryToUpgradeSettings", ex);
					MessageBox.Show("Ошибка при обновлении схемы настроек: " + ex.Message, "Ошибка", MessageBoxButton.OK);
					result = false;
				}
			}
			else if (documentVersion > currentVersion)
			{
				Logger.Error("NormsUpdater.TryToUpgradeSettings", _unableDowngradeError);
				MessageBox.Show(_unableDowngradeError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				result = false;
			}

			return result;
		}

		private bool? TryToUpgradeNorms(int currentVersion, int documentVersion)
		{
			bool? result = true;
			if (documentVersion < currentVersion)
			{
				Logger.Debug($"Начинаем обновление норм с версии {documentVersion} до версии {currentVersion}");
				// Paired with Resume in the finally block, so the updater is resumed even when the
				// upgrade throws.
				_updater.Suspend();
				try
				{
					result = ProcessElementsUpgrade(documentVersion);
					if (result == null)
					{
						MessageBox.Show("Ошибка при обновлении схемы сметных норм: " + _lastErrorMessage, "Ошибка", MessageBoxButton.OK);
					}
				}
				catch(Exception ex)
				{
					Logger.ErrorException("NormsUpdater.TryToUpgradeNorms", ex);
					MessageBox.Show("Ошибка при обновлении схемы сметных норм: " + ex.Message, "Ошибка", MessageBoxButton.OK);
					result = null;
				}
				finally
				{
					_updater.Resume();
				}
			}
			else if (documentVersion > currentVersion)
			{
				Logger.Error("NormsUpdater.TryToUpgradeNorms", _unableDowngradeError);
				MessageBox.Show(_unableDowngradeError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				result = null;
			}

			return result;
		}

		private bool? ProcessElementsUpgrade(int documentVersion)
		{
			// The filter uses the GUID of the document's old schema version, so only elements that
			// still carry old-format entities are collected.
			var currentFilter = new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid(documentVersion));
			_currentCollector = new FilteredElementCollector(_document).WherePasses(currentFilter);
			if (_currentCollector.Count() > _thresholdStepsCount)
			{
				ProgressDialog progressDialog = new ProgressDialog();
				progressDialog.Title = "Обновление схем сметных норм";
				progressDialog.CurrentProcess = "Начинаем обновление...";
				progressDialog.StepCount = _currentCollector.Count();
				progressDialog.ContentRendered += OnProgressAppeared;

				// The upgrade itself runs from the ContentRendered handler, so the nullable value
				// returned here is the dialog's result, not DoUpgrade's return value.
				return progressDialog.ShowDialog();
			}
			else
			{
				// Если операция быстрая - не создаем диалог прогресса
				return DoUpgrade(null);
			}
		}

		/// <summary>Событие появления окна прогресса</summary>
		private void OnProgressAppeared(object sender, EventArgs e)
		{
			ProgressDialog progressDialog = sender as ProgressDialog;
			if (progressDialog == null)
			{
				throw new Exception("Не удалось создать диалог прогресса!");
			}

			// DoUpgrade's return value is dropped here; the outcome reaches the caller only
			// through the dialog.
			DoUpgrade(progressDialog);
		}

		private bool? DoUpgrade(ProgressDialog progressDialog)
		{
			// Still reads the old version, because UpgradeNorms writes the new version only after
			// this method succeeds.
			Schema currentSchema = NormsElement.GetOrCreateSchema(_document.GetNormsVersion());
			// Результат будет false - если процесс выполнения прервали
			bool? result = true;
			try
			{
				using (Transaction t = new Transaction(_document))
				{
					t.Start("Upgrade Norms Schema");

					int elementCounter = 0;
					// The elements are taken out of the collector first, since their entities are
					// deleted and set inside the loop.
					foreach (Element element in _currentCollector.ToElements())
					{
						if (progressDialog != null)
						{
							// Reported before the element is processed, so the number shown is the
							// count of elements already finished.
							progressDialog.UpdateStatus("Обновление элементов...", elementCounter++);

							// Если появляется сообщение о прерывании процесса обновления
							if (progressDialog.ProcessCancelled)
							{
								break;
							}
						}

						Entity entity = element.GetEntity(currentSchema);
						NormsElement normsElement = new NormsElement(false);
						// An entity that cannot be read loses its old data without a replacement.
						// The loop continues, and the run can still end as a success.
						if (!normsElement.UpdateFromExtensibleStorage(entity))
						{
							element.DeleteEntity(currentSchema);
							Logger.Error("NormsUpgrader.DoUpgrade", $"Failed to upgrade norms for element {element.Name} (id: {element.UniqueId})");
							continue;
						}

						Entity upgradedEntity = normsElement.CreateExtensibleStorage();
						// The old-schema entity is removed before the upgraded one is set, so the
						// element never carries both.
						element.DeleteEntity(currentSchema);
						element.SetEntity(upgradedEntity);
					}

					Logger.Debug("Обновление норм выполнено успешно");

					// Cancellation is checked after the loop, and the rollback discards every
					// element already rewritten, not only the remaining ones.
					if (progressDialog != null && progressDialog.ProcessCancelled)
					{
						// Если процесс прервали -> отменяем транзакцию
						t.RollBack();
						result = false;
					}
					else if (t.Commit() != TransactionStatus.Committed)
					{
						// Если не смогли успешно закоммитить транзакцию
						result = null;
						_lastErrorMessage = "Ошибка при завершении обновления норм";
						Logger.Error(nameof(DoUpgrade), _lastErrorMessage);
					}
				}
			}
			catch (Exception ex)
			{
				result = null;
				_lastErrorMessage = ex.Message;
				Logger.ErrorException("NormsUpdater.DoUpgrade", ex);
			}
			finally
			{
				// Если обновляем без диалога - прогрессбар не создавался
				progressDialog?.Finish(result);
			}

			// Returns true on success, false on cancellation, and null on an exception or a failed
			// commit.
			return result;
		}
	}
}
