/*
 * Drives the desktop client's startup flow as a view model. It either checks existing data for
 * updates and starts the app, or walks the user through login, terminal login, email verification,
 * registration, card subscription, data set choice and download. Each step awaits a manager call
 * that returns an ActionToPerform, keeps it in NextAction and branches on its ActionDetail. Each
 * branch raises the Show/Hide event a view listens to, or calls OnReportError, OnBeginApp or
 * OnResetApp. CurrentAction, LastAction and PreviousActions act as a back stack: forward moves
 * push through UpdateForwardActions, the BackFrom methods pop through UpdateBackActions, and
 * CurrentAction picks which form's message shows an error. The download runs on one WebClient
 * shared with DataManager, whose completion handler carries the flow from the image zip to the
 * JSON zip and then into OnBeginApp or a reset.
 */
#region NAMESPACES

using System;
using System.Net;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using CynoTo.Desktop.BLL;
using CynoTo.Desktop.BLL.Security;
using CynoTo.Desktop.BLL.WebApiManagers;

#endregion

namespace CynoTo.Desktop.ViewModels
{
	#region StartupViewModel

	/// <summary>
	/// Every property setter raises PropertyChanged with its own name on each assignment, even when
	/// the value is unchanged, so bound views always refresh.
	/// </summary>
	public class StartupViewModel : INotifyPropertyChanged
	{
		#region CONSTRUCTOR

		/// <summary>
		/// Sets up the collaborators and the shared WebClient; the back stack starts empty, and
		/// CurrentAction stays null until BeginStartup sets it.
		/// </summary>
		public StartupViewModel()
		{
			// The first entry is the placeholder that SelectedProfession is reset to, so the
			// profession picker shows it when nothing is chosen.
			Professions = new List<string>() { "Profession*", "Doctor", "Pharmacist", "Nurse", "Medical Student", "Pharmacy Student", "Nursing Student", "Pharma Executive", "Other" };
			VerifInstructions = "A verification email has been sent to your email address. Log into your account and follow the link given in the email sent by CynoTo to verify your email.";
			_selectedDataSetId = 0;
			PreviousActions = new List<ActionToPerform>();
			_authenManager = new AuthenManager();
			// Replaced in BeginSubscribe by a manager built with the entered SubscriptionCode;
			// this instance only keeps the field non-null.
			_subscriptionManager = new SubscriptionManager(null);
			// The handlers are attached before the client is handed to DataManager, so every
			// download DataManager starts on it reports progress and completion to this view
			// model.
			WebClient webClient = new WebClient();
			webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
			webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
			_dataManager = new DataManager(webClient);
		}

		#endregion

		#region PROPERTIES

		private string _loadingMessage;
		public string LoadingMessage
		{
			get { return _loadingMessage; }
			set
			{
				_loadingMessage = value;
				OnPropertyChanged("LoadingMessage");
			}
		}

		private bool _isIndeterminate;
		public bool IsIndeterminate
		{
			get { return _isIndeterminate; }
			set
			{
				_isIndeterminate = value;
				OnPropertyChanged("IsIndeterminate");
			}
		}

		private int _progressPercentage;
		public int ProgressPercentage
		{
			get { return _progressPercentage; }
			set
			{
				_progressPercentage = value;
				OnPropertyChanged("ProgressPercentage");
			}
		}

		private string _message;
		public string Message
		{
			get { return _message; }
			set
			{
				_message = value;
				OnPropertyChanged("Message");
			}
		}

		private string _terminalMessage;
		public string TerminalMessage
		{
			get { return _terminalMessage; }
			set
			{
				_terminalMessage = value;
				OnPropertyChanged("TerminalMessage");
			}
		}

		private string _serverIP;
		public string ServerIP
		{
			get { return _serverIP; }
			set
			{
				_serverIP = value;
				OnPropertyChanged("ServerIP");
			}
		}

		private string _serverAuthenCode;
		public string ServerAuthenCode
		{
			get { return _serverAuthenCode; }
			set
			{
				// The setter stores the hash, never the text assigned, so the getter returns the
				// hashed value, and that hash is what BeginTerminalLogin sends.
				HashProvider hashProvider = new HashProvider();
				_serverAuthenCode = hashProvider.HashPassword(value);
				OnPropertyChanged("ServerAuthenCode");
			}
		}

		private string _loginMessage;
		public string LoginMessage
		{
			get { return _loginMessage; }
			set
			{
				_loginMessage = value;
				OnPropertyChanged("LoginMessage");
			}
		}

		private string _email;
		public string Email
		{
			get { return _email; }
			set
			{
				_email = value;
				OnPropertyChanged("Email");
			}
		}

		private bool _isTosAgreed;
		public bool IsTosAgreed
		{
			get { return _isTosAgreed; }
			set
			{
				_isTosAgreed = value;
				OnPropertyChanged("IsTosAgreed");
			}
		}

		private string _registerMessage;
		public string RegisterMessage
		{
			get { return _registerMessage; }
			set
			{
				_registerMessage = value;
				OnPropertyChanged("RegisterMessage");
			}
		}

		private string _firstName;
		public string FirstName
		{
			get { return _firstName; }
			set
			{
				_firstName = value;
				OnPropertyChanged("FirstName");
			}
		}

		private string _lastName;
		public string LastName
		{
			get { return _lastName; }
			set
			{
				_lastName = value;
				OnPropertyChanged("LastName");
			}
		}

		private string _phoneNumber;
		public string PhoneNumber
		{
			get { return _phoneNumber; }
			set
			{
				_phoneNumber = value;
				OnPropertyChanged("PhoneNumber");
			}
		}

		private string _selectedProfession;
		public string SelectedProfession
		{
			get { return _selectedProfession; }
			set
			{
				_selectedProfession = value;
				OnPropertyChanged("SelectedProfession");
			}
		}

		private List<string> _professions;
		public List<string> Professions
		{
			get { return _professions; }
			set
			{
				_professions = value;
				OnPropertyChanged("Professions");
			}
		}

		private string _verifMessage;
		public string VerifMessage
		{
			get { return _verifMessage; }
			set
			{
				_verifMessage = value;
				OnPropertyChanged("VerifMessage");
			}
		}

		private string _verifInstructions;
		public string VerifInstructions
		{
			get { return _verifInstructions; }
			set
			{
				_verifInstructions = value;
				OnPropertyChanged("VerifInstructions");
			}
		}

		private string _subscriptionMessage;
		public string SubscriptionMessage
		{
			get { return _subscriptionMessage; }
			set
			{
				_subscriptionMessage = value;
				OnPropertyChanged("SubscriptionMessage");
			}
		}

		private string _subscriptionCode;
		public string SubscriptionCode
		{
			get { return _subscriptionCode; }
			set
			{
				_subscriptionCode = value;
				OnPropertyChanged("SubscriptionCode");
			}
		}

		private string _dataSetsMessage;
		public string DataSetsMessage
		{
			get { return _dataSetsMessage; }
			set
			{
				_dataSetsMessage = value;
				OnPropertyChanged("DataSetsMessage");
			}
		}

		private List<DataSetViewModel> _dataSets;
		public List<DataSetViewModel> DataSets
		{
			get { return _dataSets; }
			set
			{
				_dataSets = value;
				OnPropertyChanged("DataSets");
			}
		}

		private string _dataSubsetsMessage;
		public string DataSubsetsMessage
		{
			get { return _dataSubsetsMessage; }
			set
			{
				_dataSubsetsMessage = value;
				OnPropertyChanged("DataSubsetsMessage");
			}
		}

		private List<DataSetViewModel> _dataSubsets;
		public List<DataSetViewModel> DataSubsets
		{
			get { return _dataSubsets; }
			set
			{
				_dataSubsets = value;
				OnPropertyChanged("DataSubsets");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		#region BUSINESS METHODS

		/// <summary>
		/// Entry point of the flow. Being async void, callers cannot await it; its outcome shows
		/// only through the events it raises.
		/// </summary>
		public async void BeginStartup()
		{
			IsIndeterminate = true;
			LoadingMessage = "Please wait...";
			SelectedProfession = "Profession*";
			AppProfileManager.GetProfile(false);
			
			if (AppProfileManager.IsDataExist)
			{
				IsIndeterminate = true;
				LoadingMessage = "Checking for data updates...";
				// InitialCheckForUpdate's result becomes NextAction; ResetApp wipes the app, while
				// any other result goes to OnBeginApp, which reads NextAction again.
				NextAction = await _dataManager.InitialCheckForUpdate();

				if (NextAction.ActionDetail == ActionType.ResetApp)
				{
					OnResetApp(new EventArgs());
				}
				else
				{
					OnBeginApp(new EventArgs());
				}
			}
			else
			{
				// Shows any message left by an earlier OnResetApp once, then clears it so it does
				// not reappear on the next start.
				LoginMessage = AppProfileManager.ResetMessage == null ? "" : AppProfileManager.ResetMessage;
				AppProfileManager.ResetMessage = "";
				// Seeds CurrentAction as Login so the back stack has a base step and errors from
				// the login path land in LoginMessage.
				CurrentAction = new ActionToPerform(true, "", ActionType.Login);
				OnShowLoginForm(new EventArgs());

				if (AppProfileManager.IsVerificationSent)
				{
					OnAutoBeginLogin(new EventArgs());
					IsIndeterminate = true;
					LoadingMessage = "Logging in as " + AppProfileManager.Email + "...";
					Email = AppProfileManager.Email;
					IsTosAgreed = true;
					// The flag is cleared before the login call, so an interrupted auto-login is
					// not retried on the next start.
					AppProfileManager.IsVerificationSent = false;
					NextAction = await _authenManager.LogInAsync(Email, IsTosAgreed);

					if (NextAction.ActionDetail == ActionType.ReportError)
					{
						OnReportError(new EventArgs(), NextAction.Error);
					}
					else if (NextAction.ActionDetail == ActionType.Download)
					{
						Download();
					}
					else
					{
						// Any result other than an error or a download, such as register or
						// subscribe, drops the user back on the login form.
						OnShowLoginForm(new EventArgs());
					}
				}
			}
		}

		/// <summary>
		/// Puts TerminalLogin on the back stack so that errors go to the terminal form and
		/// BackFromTerminalLogin returns to login.
		/// </summary>
		public void SwitchToTerminal()
		{
			Message = "";
			NextAction = new ActionToPerform(true, "", ActionType.TerminalLogin);
			UpdateForwardActions();

			OnShowTerminalForm(new EventArgs());
		}

		/// <summary>
		/// Only errors and downloads are handled; for any other result no form event is raised.
		/// CurrentAction is TerminalLogin here after SwitchToTerminal, so errors go to
		/// TerminalMessage.
		/// </summary>
		public async void BeginTerminalLogin()
		{
			TerminalMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Attempting to connect to the local server...";
			TerminalManager terminalManager = new TerminalManager();
			NextAction = await terminalManager.RegisterTerminal(ServerIP, ServerAuthenCode);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.ActionDetail == ActionType.Download)
			{
				Download();
			}
		}

		public async void BeginLogin()
		{
			LoginMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Logging you in...";
			// The checks run in order: an error wins first, then a required verification overrides
			// whatever ActionDetail says, and only then register, subscribe or download are
			// chosen.
			NextAction = await _authenManager.LogInAsync(Email, IsTosAgreed);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.IsVerificationRequired)
			{
				Verify();
			}
			else if (NextAction.ActionDetail == ActionType.Register)
			{
				// Register and Subscribe are pushed onto the back stack before their form is
				// shown, so the matching BackFrom method can return to login.
				UpdateForwardActions();
				OnShowRegisterForm(new EventArgs());
			}
			else if (NextAction.ActionDetail == ActionType.Subscribe)
			{
				UpdateForwardActions();
				OnShowSubscribeForm(new EventArgs());
			}
			else if (NextAction.ActionDetail == ActionType.Download)
			{
				Download();
			}
		}

		/// <summary>
		/// Passes true to SendVerificationRequest, unlike Verify, and does not touch the back stack
		/// because the verification form is already the current step.
		/// </summary>
		public async void ResendVerifEmail()
		{
			VerifMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Resending verification email to your address...";
			NextAction = await _authenManager.SendVerificationRequest(true);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.ActionDetail == ActionType.Verify)
			{
				VerifMessage = "The verification email has been resent. Please check your email inbox and spam/junk folders.";
				OnShowVerifForm(new EventArgs());
			}
		}

		/// <summary>
		/// Same branching as BeginLogin minus the verification case, since the user is already on
		/// the verification step.
		/// </summary>
		public async void BeginVerifCheck()
		{
			VerifMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Checking your verification status...";
			NextAction = await _authenManager.CheckIsVerified();

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.ActionDetail == ActionType.Register)
			{
				UpdateForwardActions();
				OnShowRegisterForm(new EventArgs());
			}
			else if (NextAction.ActionDetail == ActionType.Subscribe)
			{
				UpdateForwardActions();
				OnShowSubscribeForm(new EventArgs());
			}
			else if (NextAction.ActionDetail == ActionType.Download)
			{
				Download();
			}
		}

		/// <summary>
		/// Errors show in RegisterMessage because CurrentAction is Register until
		/// UpdateForwardActions moves past it.
		/// </summary>
		public async void BeginRegister()
		{
			RegisterMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Updating your personal information...";
			NextAction = await _authenManager.RegisterAsync(Email, SelectedProfession, FirstName,LastName, PhoneNumber);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.IsVerificationRequired)
			{
				Verify();
			}
			else if (NextAction.ActionDetail == ActionType.Subscribe)
			{
				UpdateForwardActions();
				OnShowSubscribeForm(new EventArgs());
			}
		}

		/// <summary>
		/// Two calls on the same manager: SubscribeCardNumber(false) validates the card, and only
		/// when that returns Subscribe does SubscribeCardNumber(true) enable it.
		/// </summary>
		public async void BeginSubscribe()
		{
			SubscriptionMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Validating your scratch card number...";
			// A new manager each attempt, so the code typed for this attempt is the one validated.
			_subscriptionManager = new SubscriptionManager(SubscriptionCode);
			NextAction = await _subscriptionManager.SubscribeCardNumber(false);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.IsVerificationRequired)
			{
				Verify();
			}
			else if (NextAction.ActionDetail == ActionType.Subscribe)
			{
				LoadingMessage = "Enabling your subscription...";
				NextAction = await _subscriptionManager.SubscribeCardNumber(true);
				// Runs after the enabling call whatever its result, before the error or download
				// branch is chosen.
				AppProfileManager.SetProfile();

				if (NextAction.ActionDetail == ActionType.ReportError)
				{
					OnReportError(new EventArgs(), NextAction.Error);
				}
				else if (NextAction.ActionDetail == ActionType.Download)
				{
					Download();
				}
			}
		}

		/// <summary>
		/// The step is pushed only on success, so on error CurrentAction still names the form this
		/// was started from, and the error shows there.
		/// </summary>
		public async void BeginDataSetsFetch()
		{
			SubscriptionMessage = "";
			IsIndeterminate = true;
			LoadingMessage = "Fetching available regions...";
			NextAction = await _dataManager.GetFreeDataSets();

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.ActionDetail == ActionType.SelectDataSet)
			{
				// Read only after GetFreeDataSets reports SelectDataSet.
				DataSets = DataSetViewModel.FreeDataset;
				UpdateForwardActions();
				OnShowDataSetsForm(new EventArgs());
			}
		}

		/// <summary>
		/// The chosen id is kept for GetDownloadToken, GetImages, GetData and
		/// ProcessDownloadedData; if the token request fails, Download pops back to SelectDataSet
		/// and the error lands in DataSetsMessage.
		/// </summary>
		public void SelectDataSet(DataSetViewModel selectedDataSet)
		{
			DataSetsMessage = "";
			IsIndeterminate = true;
			_selectedDataSetId = selectedDataSet.DataSetId;
			NextAction = new ActionToPerform(true, "", ActionType.Download);
			Download();
		}

		/// <summary>
		/// After SetDefaultDataSubset, OnBeginApp takes its branch for a selected subset id above
		/// zero.
		/// </summary>
		public void SelectDataSubset(int dataSetId)
		{
			DataSubsetsMessage = "";
			AppProfileManager.SetDefaultDataSubset(dataSetId);
			OnBeginApp(new EventArgs());
		}

		/// <summary>
		/// Undoes SwitchToTerminal: popping restores CurrentAction to the step that was current
		/// before it.
		/// </summary>
		public void BackFromTerminalLogin()
		{
			TerminalMessage = "";
			UpdateBackActions();
			OnShowLoginForm(new EventArgs());
			ServerIP = "";
			// Assigning through the setter stores a hash rather than the empty text, as with any
			// value.
			ServerAuthenCode = "";
		}

		/// <summary>
		/// After the pop, CurrentAction is the step that started verification, and only Login or
		/// Subscribe choose a form here.
		/// </summary>
		public void BackFromVerif()
		{
			VerifMessage = "";
			UpdateBackActions();

			if (CurrentAction.ActionDetail == ActionType.Login)
			{
				OnShowLoginForm(new EventArgs());
			}
			else if (CurrentAction.ActionDetail == ActionType.Subscribe)
			{
				OnShowSubscribeForm(new EventArgs());
			}
		}

		/// <summary>
		/// When the step before registration was verification, HideVerifForm is raised instead of a
		/// show event. The fields are cleared after the navigation.
		/// </summary>
		public void BackFromRegister()
		{
			RegisterMessage = "";
			UpdateBackActions();

			if (CurrentAction.ActionDetail == ActionType.Login)
			{
				OnShowLoginForm(new EventArgs());
			}
			else if (CurrentAction.ActionDetail == ActionType.Verify)
			{
				OnHideVerifForm(new EventArgs());
			}

			FirstName = "";
			LastName = "";
			PhoneNumber = "";
			// Back to the placeholder entry of Professions.
			SelectedProfession = "Profession*";
		}

		/// <summary>
		/// Pops to whichever step led to subscription (register, login or verify), shows its form,
		/// then clears the entered card code.
		/// </summary>
		public void BackFromSubscribe()
		{
			SubscriptionMessage = "";
			UpdateBackActions();

			if (CurrentAction.ActionDetail == ActionType.Register)
			{
				OnShowRegisterForm(new EventArgs());
			}
			else if (CurrentAction.ActionDetail == ActionType.Login)
			{
				OnShowLoginForm(new EventArgs());
			}
			else if (CurrentAction.ActionDetail == ActionType.Verify)
			{
				OnHideVerifForm(new EventArgs());
			}

			SubscriptionCode = "";
		}

		/// <summary>
		/// Always returns to the subscribe form, whatever CurrentAction becomes after the pop.
		/// </summary>
		public void BackFromDataSet()
		{
			DataSetsMessage = "";
			UpdateBackActions();
			OnShowSubscribeForm(new EventArgs());
		}

		#endregion

		#region EVENTS

		/// <summary>
		/// Each raiser copies the event to a local first, so the null check and the call see the
		/// same delegate list.
		/// </summary>
		public event EventHandler ShowTerminalForm;
		protected virtual void OnShowTerminalForm(EventArgs e)
		{
			EventHandler handler = ShowTerminalForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowLoginForm;
		protected virtual void OnShowLoginForm(EventArgs e)
		{
			EventHandler handler = ShowLoginForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowRegisterForm;
		protected virtual void OnShowRegisterForm(EventArgs e)
		{
			EventHandler handler = ShowRegisterForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowVerifForm;
		protected virtual void OnShowVerifForm(EventArgs e)
		{
			EventHandler handler = ShowVerifForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler HideVerifForm;
		protected virtual void OnHideVerifForm(EventArgs e)
		{
			EventHandler handler = HideVerifForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowSubscribeForm;
		protected virtual void OnShowSubscribeForm(EventArgs e)
		{
			EventHandler handler = ShowSubscribeForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowDataSetsForm;
		protected virtual void OnShowDataSetsForm(EventArgs e)
		{
			EventHandler handler = ShowDataSetsForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler ShowDataSubsetsForm;
		protected virtual void OnShowDataSubsetsForm(EventArgs e)
		{
			EventHandler handler = ShowDataSubsetsForm;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler AutoBeginLogin;
		protected virtual void OnAutoBeginLogin(EventArgs e)
		{
			EventHandler handler = AutoBeginLogin;
			if (handler != null) { handler(this, e); }
		}

		public event EventHandler BeginApp;
		/// <summary>
		/// Does nothing unless a view listens to BeginApp. With a subset id above zero it hands
		/// NextAction to AppProfileManager, loads data, restores state, then raises the event;
		/// otherwise it clears memory and asks for a subset.
		/// </summary>
		protected virtual async void OnBeginApp(EventArgs e)
		{
			EventHandler handler = BeginApp;
			if (handler != null)
			{
				if (AppProfileManager.SelectedDataSubsetId > 0)
				{
					// A pending verification is recorded as Verify in the action passed on to
					// AppProfileManager.
					if (NextAction.IsVerificationRequired)
					{
						NextAction.ActionDetail = ActionType.Verify;
					}

					AppProfileManager.NextAction = NextAction;
					// Data loads before state is restored, and the event fires only after both
					// awaits finish.
					await EntityViewModel.LoadDataAsync();
					await EntityViewModel.RestoreStateAsync();
					handler(this, e);
				}
				else
				{
					// AppProfile may already exist. Reset the relevant information before proceeding.
					ResetDataInMemory();

					if (AppProfileManager.AllSubsets.Count == 1)
					{
						// The user has only one subset. Hence, it can be auto-selected.
						AppProfileManager.SetDefaultDataSubset(AppProfileManager.AllSubsets[0].DataSetId);
						// Calls itself again, expecting the subset id set just above to take the
						// first branch.
						OnBeginApp(e);
					}
					else
					{
						DataSubsets = DataSetViewModel.AllSubsets;
						OnShowDataSubsetsForm(new EventArgs());
					}
				}
			}
		}

		public event EventHandler ResetApp;
		/// <summary>
		/// Does nothing unless a view listens to ResetApp. NextAction.Error is read after the
		/// reset, and BeginStartup later shows it as LoginMessage.
		/// </summary>
		protected virtual async void OnResetApp(EventArgs e)
		{
			EventHandler handler = ResetApp;
			if (handler != null)
			{
				await AppProfileManager.ResetApplication();
				// The reset request could come in the middle of a data download and hence, reset memory as well.
				ResetDataInMemory();
				// Even after the data reset, keep the last reset message to show when the user logs in.
				AppProfileManager.ResetMessage = NextAction.Error;
				handler(this, e);
			}
		}

		/// <summary>
		/// Routes the error text to the message of the form named by CurrentAction and shows that
		/// form; a null or empty error becomes "Unknown Error.". For other steps, such as Download,
		/// nothing is shown.
		/// </summary>
		protected virtual void OnReportError(EventArgs e, string error)
		{
			if (string.IsNullOrEmpty(error))
			{
				error = "Unknown Error.";
			}

			// For example, a failed BeginLogin with CurrentAction Login sets LoginMessage and
			// raises ShowLoginForm.
			if (CurrentAction.ActionDetail == ActionType.TerminalLogin)
			{
				TerminalMessage = error;
				OnShowTerminalForm(e);
			}
			else if (CurrentAction.ActionDetail == ActionType.Login)
			{
				LoginMessage = error;
				OnShowLoginForm(e);
			}
			else if (CurrentAction.ActionDetail == ActionType.Register)
			{
				RegisterMessage = error;
				OnShowRegisterForm(e);
			}
			else if (CurrentAction.ActionDetail == ActionType.Verify)
			{
				VerifMessage = error;
				OnShowVerifForm(e);
			}
			else if (CurrentAction.ActionDetail == ActionType.Subscribe)
			{
				SubscriptionMessage = error;
				OnShowSubscribeForm(e);
			}
			else if (CurrentAction.ActionDetail == ActionType.SelectDataSet)
			{
				DataSetsMessage = error;
				OnShowDataSetsForm(e);
			}
		}

		/// <summary>
		/// Needs a non-null CurrentAction, because LastAction.ActionDetail is read. Example:
		/// Current is Login and Next is Register; afterwards Last is Login, Current is Register and
		/// PreviousActions is [Login].
		/// </summary>
		private void UpdateForwardActions()
		{
			LastAction = CurrentAction;
			CurrentAction = NextAction;
			// Only the ActionDetail of the step left behind is pushed; its error text and other
			// values are not kept.
			PreviousActions.Add(new ActionToPerform(true, "", LastAction.ActionDetail));
		}

		/// <summary>
		/// Needs at least one pushed entry. Continuing the example, Current goes back to Login,
		/// [Login] is popped to empty and LastAction becomes null.
		/// </summary>
		private void UpdateBackActions()
		{
			CurrentAction = LastAction;
			// On an empty list RemoveAt(-1) throws ArgumentOutOfRangeException, so each call must
			// follow a forward push.
			PreviousActions.RemoveAt(PreviousActions.Count - 1);

			if (PreviousActions.Count > 0)
			{
				LastAction = PreviousActions[PreviousActions.Count - 1];
			}
			else
			{
				LastAction = null;
			}
		}

		/// <summary>
		/// Pushes the verification response, not NextAction, with the same three steps as
		/// UpdateForwardActions, so BackFromVerif returns to the step that asked for verification.
		/// </summary>
		private async void Verify()
		{
			LoadingMessage = "Sending verification email to your address...";
			ActionToPerform response = await _authenManager.SendVerificationRequest(false);
			// The profile is saved before the response is checked, so it is written on errors too.
			AppProfileManager.SetProfile();

			if (response.ActionDetail == ActionType.ReportError)
			{
				OnReportError(new EventArgs(), response.Error);
			}
			else if (response.ActionDetail == ActionType.Verify)
			{
				LastAction = CurrentAction;
				CurrentAction = response;
				PreviousActions.Add(new ActionToPerform(true, "", LastAction.ActionDetail));
				OnShowVerifForm(new EventArgs());
			}
		}

		/// <summary>
		/// Pushes the download step first, so the back stack treats downloading as the current
		/// step. A failed token request pops it again, so the error is shown on the form that
		/// started the download. The rest of the download continues in the WebClient handlers.
		/// </summary>
		private async void Download()
		{
			UpdateForwardActions();
			LoadingMessage = "Preparing to download your data...";
			NextAction = await _dataManager.GetDownloadToken(_selectedDataSetId);

			if (NextAction.ActionDetail == ActionType.ReportError)
			{
				UpdateBackActions();
				OnReportError(new EventArgs(), NextAction.Error);
			}
			else if (NextAction.ActionDetail == ActionType.DownloadData)
			{
				// GetImages' result replaces NextAction, and the completion handler expects it to
				// be DownloadImages; the determinate progress bar is then shown.
				NextAction = _dataManager.GetImages(_selectedDataSetId);
				IsIndeterminate = false;
				LoadingMessage = "Downloading your data...";
			}
		}

		/// <summary>
		/// Handles both download stages, telling them apart by NextAction together with the zip
		/// file on disk. The first stage is the image zip with DownloadImages. The second is
		/// the JSON zip with DownloadData. Any other combination, or a transfer error, resets the
		/// app.
		/// </summary>
		private async void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error == null)
			{
				// The first stage needs both NextAction set to DownloadImages and the image zip
				// present on disk; if either is missing, the final else resets the app.
				if (NextAction.ActionDetail == ActionType.DownloadImages && File.Exists(AppProfileManager.ImageZipFilePath))
				{
					LoadingMessage = "Processing metadata...";
					NextAction = _dataManager.ProcessImages();

					if (NextAction.ActionDetail == ActionType.DownloadData)
					{
						// GetData starts the second download on the same WebClient. Its completion
						// re-enters this handler with NextAction as DownloadData.
						NextAction = _dataManager.GetData(_selectedDataSetId);

						if (NextAction.ActionDetail == ActionType.ReportError)
						{
							OnResetApp(new EventArgs());
						}
					}
					else if (NextAction.ActionDetail == ActionType.BeginApp)
					{
						OnBeginApp(new EventArgs());
					}
					else
					{
						OnResetApp(new EventArgs());
					}
				}
				else if (NextAction.ActionDetail == ActionType.DownloadData && File.Exists(AppProfileManager.JsonZipFilePath))
				{
					LoadingMessage = "Carrying out the last few steps...";
					NextAction = await _dataManager.ProcessDownloadedData(_selectedDataSetId);

					if (NextAction.ActionDetail == ActionType.BeginApp)
					{
						OnBeginApp(new EventArgs());
					}
					else
					{
						OnResetApp(new EventArgs());
					}
				}
				else
				{
					OnResetApp(new EventArgs());
				}
			}
			else
			{
				// The transfer error is copied into NextAction.Error so OnResetApp keeps it as the
				// message shown at the next login.
				NextAction.Error = e.Error.Message;
				OnResetApp(new EventArgs());
			}
		}

		/// <summary>
		/// ProgressPercentage comes from WebClient as 0 to 100 and fills the bar Download made
		/// determinate; the message is set again on each tick.
		/// </summary>
		private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			LoadingMessage = "Downloading your data... This might take a few minutes.";
			ProgressPercentage = e.ProgressPercentage;
		}

		/// <summary>
		/// Clears entity, interaction and info-history state held in memory; OnBeginApp and
		/// OnResetApp both call it before loading or wiping data.
		/// </summary>
		private void ResetDataInMemory()
		{
			EntityViewModel.Reset();
			InteractionViewModel.Reset();
			InfoHistoryManager.ResetHistory();
		}

		#endregion

		#region FIELDS & PROPERTIES

		/// <summary>
		/// Back stack of pushed step types; its last entry mirrors LastAction.
		/// </summary>
		public List<ActionToPerform> PreviousActions { get; private set; }
		public ActionToPerform LastAction { get; private set; }
		/// <summary>
		/// Decides where OnReportError sends messages and which form each BackFrom method shows.
		/// </summary>
		public ActionToPerform CurrentAction { get; private set; }
		/// <summary>
		/// Latest result of a manager call, which the completion handler and OnResetApp read as
		/// well.
		/// </summary>
		public ActionToPerform NextAction { get; private set; }
		private AuthenManager _authenManager;
		private SubscriptionManager _subscriptionManager;
		private DataManager _dataManager;
		/// <summary>
		/// Stays 0 unless SelectDataSet sets it, and is passed to DataManager for every download
		/// step.
		/// </summary>
		private int _selectedDataSetId;

		#endregion
	}

	#endregion
}
