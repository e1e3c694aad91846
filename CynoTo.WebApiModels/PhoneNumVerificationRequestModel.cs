/*
 * Request and response shapes for phone number verification, scratch card checks and token issue.
 * Each response builds on BaseResponseModel, so it starts valid with no error and no request time.
 */
using System;
using System.Collections.Generic;

namespace CynoTo.WebApiModels
{
    public class PhoneNumVerRequestModel
    {
        public string PhoneNumber { get; set; }
    }
    public class PhoneNumVerResponseModel : BaseResponseModel
    {
        public int Code { get; set; }
        public List<string> DedicatedNumbers { get; set; }
        public PhoneNumVerResponseModel()
            : base(true) { }
    }
    public class ScratchCardRequestModel
    {
        public int ApplicationId { get; set; }
        public string DeviceIdentifier { get; set; }
        public System.Guid InstallationGuid { get; set; }
        public string CardNumber { get; set; }
    }
    public class ScratchCardResponseModel : BaseResponseModel
    {
        public bool IsInstallationVerificationRequired { get; set; }
        public System.DateTime ExpiryDate { get; set; }
        public ScratchCardResponseModel()
            : base(true)
        { }
    }
    public class TokenResponseModel:BaseResponseModel
    {
        /// <summary>
        /// tokenString is stored in TokenId and dataExpiryDate in ExpiryDate. With no arguments,
        /// TokenId is null and ExpiryDate is DateTime.MinValue, which is the value of new
        /// DateTime().
        /// </summary>
        public TokenResponseModel(bool isValid = true, string error = null, DateTime? reqTime = null,string tokenString=null, DateTime dataExpiryDate=new DateTime())
            :base(isValid,error,reqTime)
        {
            this.TokenId = tokenString;
            this.ExpiryDate = dataExpiryDate;
        }

        public string TokenId { get; set; }
        public DateTime ExpiryDate { get; set; }
    }

}
