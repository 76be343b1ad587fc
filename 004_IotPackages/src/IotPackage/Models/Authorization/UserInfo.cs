/*
 * Holds the signed-in user's name, token, expiry and account type as bindable properties, each
 * setter raising PropertyChanged so bound views update. Reset puts every property back to the
 * signed-out state.
 */
using IotPackages.Models;
using System;

namespace IotPackage.Models.Authorization
{
    /// <summary>
    /// The signed-in user shared by the client and the Packages window.
    /// </summary>
    public class UserInfo : BaseNotifyModel
    {
        private string userName = string.Empty;
        private string token = string.Empty;
        private DateTime validUntil;
        private UserAccountType accountType = UserAccountType.Anonymous;

        public string UserName { get => userName; set { userName = value; OnPropertyChanged(); } }
        public string Token { get => token; set { token = value; OnPropertyChanged(); } }
        public DateTime ValidUntil { get => validUntil; set { validUntil = value; OnPropertyChanged(); } }

        public UserAccountType AccountType
        {
            get => accountType;
            set
            {
                accountType = value;
                OnPropertyChanged();
                // IsUser and IsAdmin are derived from AccountType and have no setters of their
                // own, so their change notices are raised here.
                OnPropertyChanged(nameof(IsUser));
                OnPropertyChanged(nameof(IsAdmin));
            }
        }

        /// <summary>
        /// Compares by the enum's numeric order, so every account type valued at or above User
        /// counts.
        /// </summary>
        public bool IsUser => AccountType >= UserAccountType.User;
        public bool IsAdmin => AccountType == UserAccountType.Admin;

        public void Reset()
        {
            UserName = string.Empty;
            Token = string.Empty;
            ValidUntil = default;
            AccountType = UserAccountType.Anonymous;
        }
    }
}
