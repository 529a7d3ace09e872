/*
 * Connection settings editor that bridges a PasswordBox, whose Password is not bindable, to its
 * data context. Each password change is written as a SecureString into the context's Password.
 * When a new context arrives, the encrypted password stored in XmlSettings is decrypted into the
 * box, which raises the change handler and fills the new context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Valbevel.Common5d.Infrastructure.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для DbConnectionSettingsControl.xaml
    /// </summary>
    public partial class DbConnectionSettingsControl : UserControl
    {
        public DbConnectionSettingsControl()
        {
            this.InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The dynamic access is resolved at run time, so the context needs a writable Password
            // member that accepts a SecureString.
            if (this.DataContext != null)
                ((dynamic)this.DataContext).Password = ((PasswordBox)sender).SecurePassword;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext != null)
            {
                var settings = XmlSettings.Settings;
                if (string.IsNullOrEmpty(settings?.Db5dPwd) == false)
                {
                    // The decryption key combines the machine name and the current user name.
                    this.PwdBox.Password = StringEncryptor.Decrypt(settings.Db5dPwd,
                        $"{Environment.MachineName} # {Environment.UserName}" );
                }
            }
        }
    }
}
