/*
 * Adds a command that edits the GlobalBlue connection settings and the local tax-free printer. The
 * command handler fills a TaxFreeSettings and a GlobalBlueSettings from ConfigProvider and
 * attaches the second to the first. It then opens the dialog in the public ShowSettings overload
 * and saves both objects only if the user confirms. The dialog checks that a printer is chosen and
 * that the credentials can obtain a token. Only then does it copy the values into the attached
 * GlobalBlueSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Extendable_Interfaces;
using RalnoRa.Framework;
using RalnoRa.TaxFree.Common;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue.Functions
{
	[XDExtension()]
	public class GlobalBlueSettingsExecutable : IXDApiExecutable
	{
		private readonly DelegateCommand<CommandParameter> showSettings = new DelegateCommand<CommandParameter>("ShowGbSettings", ShowSettings);
		public bool CanBeLoaded => true;

		public string CommandKey => "GB_SETTINGS";

		public string CommandDescription => "Configurar TaxFree GlobalBlue";

		public string GroupKey => "TaxFree";

		public string GroupDescription => "Funções TaxFree";

		public int Order => 1;

		public Uri Icon16 => Common.Utils.GetUri(@"Resources/GlobalBlue.png");

		public Uri Icon32 => Common.Utils.GetUri(@"Resources/GlobalBlue.png");

		public DelegateCommand<CommandParameter> ExecuteCommand => showSettings;

		private static void ShowSettings(CommandParameter obj)
		{
			TaxFreeSettings settings = new TaxFreeSettings();
			ConfigProvider configProvider = new ConfigProvider();
			GlobalBlueSettings globalBlueSettings = new GlobalBlueSettings();
			configProvider.Fill(settings);
			configProvider.Fill(globalBlueSettings);
			settings.ProviderSettings = globalBlueSettings;
			var success = ShowSettings(settings);
			if (success)
			{
				// ProviderSettings is detached before settings is saved, so ConfigProvider.Save
				// receives the general settings and the provider settings as two separate objects.
				var providerSettings = settings.ProviderSettings;
				settings.ProviderSettings = null;
				configProvider.Save(settings);
				configProvider.Save(providerSettings);
			}
		}
		/// <summary>
		/// Precondition: settings.ProviderSettings must hold a GlobalBlueSettings, or the cast
		/// below throws InvalidCastException. Returns true only when the dialog is confirmed, and
		/// only then is the settings object changed.
		/// </summary>
		public static bool ShowSettings(TaxFreeSettings settings)
		{
			var globalBlueSettings = (GlobalBlueSettings)settings.ProviderSettings;

			var printerNameInLocalFile = Common.Utils.GetPrinterName();
			var availablePrinters = Common.Utils.GetPrinters();

			// A null result is treated as no usable stored printer, which switches the list to a
			// placeholder-first layout.
			var originalPriterName = Common.Utils.SelectPrinterFromExisting(printerNameInLocalFile, availablePrinters);

			IEnumerable<string> options;
			if (originalPriterName != null)
			{ 
				options = availablePrinters;
			}
			else
			{
				// Example: with installed printers A and B, the options are "<Escolha
				// impressora>", A, B, and the placeholder is preselected. This forces an explicit
				// choice, because the validator rejects the placeholder.
				options = (new List<string>() { "<Escolha impressora>" }).Concat(availablePrinters);
				originalPriterName = "<Escolha impressora>";
			}

			var userName = new RequestItem<string>("Utilizador", globalBlueSettings.Username) { IsRequired = true };
			var password = new RequestItem<string>("Password", globalBlueSettings.Password) { IsRequired = true, Template = ItemTemplate.Password };
			var apiUrl = new RequestItem<string>("Url API", globalBlueSettings.ApiUrl) { IsRequired = true };
			var webUrl = new RequestItem<string>("Url WebPI", globalBlueSettings.WebUrl) { IsRequired = true };
			var shopId = new RequestItem<string>("Id Loja", globalBlueSettings.ShopId) { IsRequired = true };
			var deskId = new RequestItem<string>("Id Posto", globalBlueSettings.DeskId) { IsRequired = true };
			var printer = new RequestItemOptions<string>($"Impressora Local (posto {IniFile.Terminal})", originalPriterName, options) { IsRequired = true};

			// The validator returns false to reject the input. It checks the printer first,
			// comparing against the placeholder without regard to case. Only with a real printer
			// does it request a token, using a temporary GlobalBlueSettings that holds just the
			// URL, username and password, so every validation with a printer selected makes a
			// GetToken call.
			var validator = new RequestItemValidator(
				allValues =>
				{
					var printerSelected = !string.IsNullOrEmpty(printer.Value) && !printer.Value.Equals("<Escolha impressora>", StringComparison.CurrentCultureIgnoreCase);
					if (printerSelected)
					{
						GlobalBlueSettings gbSettings = new GlobalBlueSettings()
						{
							ApiUrl = apiUrl.Value,
							Username = userName.Value,
							Password = password.Value,
						};
						GlobalBlueClient globalBlueClient = new GlobalBlueClient(gbSettings);
						var response = globalBlueClient.GetToken(userName.Value, password.Value);
						if (!response.Success)
						{
							MessageDispatcher.ViewMessage(ViewMessageImage.Exclamation, "", "Autenticação falhada. As credenciais indicadas não são válidas.");
							return false;
						}
					}
					else
					{
						MessageDispatcher.ViewMessage(ViewMessageImage.Exclamation, "", "Tem que selecionar uma impressora.");
						return false;
					}
					return true;
				});
			var success = MessageDispatcher.RequestData("Definições GlobalBlue",
					userName,
					password,
					apiUrl,
					webUrl,
					shopId,
					deskId,
					printer,
					validator
					);
			if (success)
			{
				globalBlueSettings.Username = userName.Value;
				globalBlueSettings.Password = password.Value;
				globalBlueSettings.ApiUrl = apiUrl.Value;
				globalBlueSettings.WebUrl = webUrl.Value;
				globalBlueSettings.ShopId = shopId.Value;
				globalBlueSettings.DeskId = deskId.Value;
				// The printer name is not kept in GlobalBlueSettings. It is handed to
				// Common.Utils.SetPrinterName here, separately from the caller's
				// ConfigProvider.Save.
				Common.Utils.SetPrinterName(printer.Value);
				return true;
			}
			return false;
		}
	}
}
