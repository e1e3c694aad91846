/*
 * Defines the request and response shapes a web API exchanges for phone-number authentication,
 * account creation, email verification, dataset download, terminal registration and
 * unregistration, and update checks. The response types build on BaseResponseModel, which carries
 * a validity flag, error text and an optional request time. FormularyResponseModel adds remaining
 * registration and unregistration counts for the types derived from it. Requests that carry device
 * details derive from BaseRequestModel, so its Required rules apply to them as well. The only
 * logic is in constructors that fill defaults; the DataAnnotations attributes take effect only
 * when a validator runs them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CynoTo.WebApiModels
{
    /// <summary>
    /// Each property carries [Required]. On the three strings it rejects null, empty or whitespace
    /// values. The two ints always hold a value, so an ApplicationId of 0 still passes.
    /// </summary>
    public class AuthPhNumRequestModel
    {
        [Required]
        public int ApplicationId { get; set; }
        [Required]
        public int AppVersion { get; set; }
        [Required]
        public string AuthenId { get; set; }
        [Required]
        public string DeviceId { get; set; }
        [Required]
        public string DeviceInfo { get; set; }
    }
    /// <summary>
    /// Common result envelope. IsValid defaults to true, and Error and RequestTime default to null,
    /// so a response built with no arguments reports success. Derived constructors forward their
    /// first arguments here.
    /// </summary>
    public class BaseResponseModel
    {
        public BaseResponseModel(bool isValid = true, string error = null, DateTime? reqTime = null)
        {
            this.IsValid = isValid;
            this.Error = error;
            this.RequestTime = reqTime;
        }
        public bool IsValid { get; set; }
        public string Error { get; set; }
        public DateTime? RequestTime { get; set; }
    }

    /// <summary>
    /// remIns is stored in RemainingRegistration and remUnreg in RemainingUnregistration, and both
    /// are 0 unless passed. For example, new FormularyResponseModel(remIns: 3) reports 3
    /// registrations left and 0 unregistrations.
    /// </summary>
    public class FormularyResponseModel : BaseResponseModel
    {
        public FormularyResponseModel(bool isValid = true, string error = null, DateTime? reqTime = null, int remIns = 0, int remUnreg = 0)
        : base(isValid, error, reqTime)
        {
            this.RemainingRegistration = remIns;
            this.RemainingUnregistration = remUnreg;
        }
        public int RemainingRegistration { get; set; }
        public int RemainingUnregistration { get; set; }
    }
    /// <summary>
    /// Starts as a valid response with both remaining counts at zero. The four flags start false,
    /// GUID starts as Guid.Empty and RegisteredTerminals starts null until a caller sets them.
    /// </summary>
    public class AuthPhNumResponseModel:FormularyResponseModel
    {
        public bool IsNumberExist { get; set; }
        public bool IsInfoVerified { get; set; }
        public bool IsScratchCardValid { get; set; }
        public bool IsInstallationVerificationRequired { get; set; }
        public System.Guid GUID { get; set; }
        public List<TerminalModel> RegisteredTerminals { get; set; }
        public AuthPhNumResponseModel() : base(true, null, null, 0, 0)
        {
        }
    }

    public class ResetAuthCodeRequestModel
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }

        public System.Guid Guid { get; set; }
    }
    public class VerifyAuthCodeRequestModel
    {
        public string AuthenCode { get; set; }
        public System.Guid Guid { get; set; }
    }   
    
    public class AuthCodeResponseModel : BaseResponseModel
    {
        public AuthCodeResponseModel()
            : base(true, null, null)
        { }

    }
    /// <summary>
    /// ComputerName and DeviceId are Required, and that check applies to every derived request,
    /// such as DataRequestModel, RegisterTerminalRequestModel and IsUpdateAvailableRequestModel.
    /// IpAddress and Email stay optional.
    /// </summary>
    public class BaseRequestModel
    {
        public DateTime LastRequestTimeLogged { get; set; }
        public bool IsLastRequestTimeLogged { get; set; }
        
        [Required]
        public string ComputerName { get; set; }
        [Required]
        public string DeviceId { get; set; }
        public string IpAddress { get; set; }
        public string Email { get; set; }
        
    }

    /// <summary>
    /// Only Profession is marked Required, so a request whose phone number, email and names are all
    /// null still passes validation.
    /// </summary>
    public class CreateAccountRequestModel
    {        
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        [Required]
        public string Profession { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int ApplicationId { get; set; }

        public string DeviceId { get; set; }
    }
    public class CreateAccountResponseModel : BaseResponseModel
    {
        public System.Guid installationGuid { get; set; }
        public bool IsInstallationVerificationRequired { get; set; }
        public CreateAccountResponseModel()
            : base(true) { }
    }
    /// <summary>
    /// Besides the installation GUID and dataset id, validation here also enforces the Required
    /// ComputerName and DeviceId inherited from BaseRequestModel.
    /// </summary>
    public class DataRequestModel : BaseRequestModel
    {
        public System.Guid GUID { get; set; }
        public int DatasetID { get; set; }
        public int AppId { get; set; }
        public int AppVersion { get; set; }
    }

    public class DataResponseModel:BaseResponseModel
    {
        public string TokenId { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DataResponseModel()
            : base(true)
        { }
            
    }
    public class DataDownloadTimeModel : BaseResponseModel
    {
        public DateTime DownloadTime { get; set; }

        public DataDownloadTimeModel()
            : base(true)
        { }
    }
    
      public class EmailVerificationRequestModel
      {
          public System.Guid guid { get; set; }
          public bool IsResend { get; set; }
      }
      public class EmailVerificationResponseModel : BaseResponseModel
      {
          public bool IsEmailSent { get; set; }
          public string TokenId { get; set; }

          public EmailVerificationResponseModel()
              : base(true) { }
      }


      /// <summary>
      /// Although named as a request, this type inherits BaseResponseModel, so it also carries
      /// IsValid, Error and RequestTime, with IsValid starting true.
      /// </summary>
      public class AllDataSetRequestModel : BaseResponseModel
      {
          public int AppId { get; set; }

          public AllDataSetRequestModel()
              : base(true) { }
      }
      public class AllDataSetResponseModel : BaseResponseModel
      {
          public List<JsonDataModel.DataSetModel> CollectionOfDataSet { get; set; }         

          public AllDataSetResponseModel()
              : base(true) { }
      }

      //startregion FormularyManager
      public class RegisterTerminalRequestModel : BaseRequestModel
      {
          /// <summary>
          /// The validator converts the int to its string form before matching, so only an
          /// ApplicationId of 2 passes; 3 or 20 fail. UnregisterTerminalRequestModel inherits this
          /// rule.
          /// </summary>
          [RegularExpression(@"^2$")]
          public int ApplicationId { get; set; }
          [Required]
          public string ServerAuthenCode { get; set; }
          public int AppVersion { get; set; }
      }
      public class RegisterTerminalResponseModel : FormularyResponseModel
      {
          /// <summary>
          /// The defaults describe a successful registration: isValid and isTerminalRegistered are
          /// true, guid is Guid.Empty and there is no server email. The base constructor always
          /// receives 0 for both remaining counts.
          /// </summary>
          public RegisterTerminalResponseModel(bool isValid = true, string error = null, bool isTerminalRegistered = true, System.Guid guid = new Guid(), string serverEmail = null, DateTime? ReqTime = null)
              : base(isValid, error, ReqTime, 0,0)
          {
              this.IsTerminalRegistered = isTerminalRegistered;
              this.GUID = guid;
              this.ServerEmail = serverEmail;
          }

          public bool IsTerminalRegistered { get; set; }
          public string ServerEmail { get; set; }
          public System.Guid GUID { get; set; }
          public int RemainingRegistration { get; set; }
          public int RemainingUnregistration { get; set; }
      }
      /// <summary>
      /// Reuses every registration field and check, including the ApplicationId 2 rule, the
      /// Required server code and the base device checks, and adds a flag for whether data is
      /// deleted.
      /// </summary>
      public class UnregisterTerminalRequestModel : RegisterTerminalRequestModel
      {
          public bool IsDataDeleted { get; set; }
      }
      public class UnregisterTerminalResponseModel : FormularyResponseModel
      {
          public UnregisterTerminalResponseModel(bool isValid = true, string error = null, DateTime? reqTime = null)
              : base(isValid, error, reqTime, 0,0)
          {
          }
      }
      //endregion FormularyManager

      //region FormularyData
      public class AuthenModel
      {
      }

      /// <summary>
      /// Declares no members and inherits only from AuthenModel, which is also empty.
      /// </summary>
      public class FormularyDataRequestModel : AuthenModel
      {

      }

      public class FormularyDataResponseModel : FormularyResponseModel
      {
          public FormularyDataResponseModel()
              : base(true, null, null,0,0)
          { }
      }
      //end FormularyData

      public class TerminalModel
      {
          public string DeviceId { get; set; }
          public string IPAddress { get; set; }
          public string ComputerName { get; set; }
      }
      public class IsUpdateAvailableRequestModel : BaseRequestModel
      {
          public Guid InstallationGuid { get; set; }
          public int AppVersion { get; set; }
          public DateTime LastDateModified { get; set; }
      }
      public class IsUpdateAvailableResponseModel:BaseResponseModel
      {
          /// <summary>
          /// isInstallationValid defaults to true, while isUpdateAvailable and isVerificationReq
          /// default to false, so a response built with no arguments reports a valid installation
          /// with nothing to do. ExpiryDate is not set here and stays DateTime.MinValue until
          /// assigned.
          /// </summary>
          public IsUpdateAvailableResponseModel(bool isValid = true, string error = null, bool isUpdateAvailable = false,
              bool isInstallationValid = true,bool isVerificationReq=false, DateTime? reqTime = null)
              : base(isValid, error, reqTime)
          {
              this.IsUpdateAvailable = isUpdateAvailable;
              this.IsInstallationValid = isInstallationValid;
              this.IsInstallationVerificationRequired = isVerificationReq;
          }
          public DateTime ExpiryDate { get; set; }
          public bool IsUpdateAvailable { get; set; }
          public bool IsInstallationValid { get; set; }
          public bool IsInstallationVerificationRequired { get; set; }
      }
}
