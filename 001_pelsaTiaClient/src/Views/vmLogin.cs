/*
 * Drives one window that handles login, registration, password change, password recovery and
 * logout. Phone numbers and verification codes are bound properties, while passwords are read
 * straight from the view's password controls. Each property setter re-checks the commands whose
 * CanExecute depends on it. Init, called from the constructor, builds all commands. Each Exe
 * method checks input with the matching Verify method, sets a busy flag and awaits a service call.
 * On code 200 it shows a growl and closes the view; otherwise it shows an error dialog. Login and
 * registration store the user name, and optionally an AES-encrypted password, in app config, which
 * Init reads back to prefill the form.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using HandyControl.Controls;
using System;
using System.Threading.Tasks;
using System.Windows;
using pelsaTia.Client.ApiService;
using pelsaTia.Client.Common;
using pelsaTia.Share;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// A single instance serves every page of the view, so the busy and countdown flags below are
    /// shared across pages.
    /// </summary>
    public class vmLogin : ViewModelBase
    {
        /// <summary>
        /// The window whose password boxes, SMS buttons and text fields are read and changed
        /// directly; every successful operation ends by closing it.
        /// </summary>
        private LoginView _view;

        /// <summary>
        /// Shared by the register, login, logout, modify and find-back commands, whose CanExecute
        /// all return false while it is set. Only the running command raises CanExecuteChanged when
        /// the flag flips.
        /// </summary>
        private bool _isProcessing = false; // 是否正在处理中
        /// <summary>
        /// Shared by both SMS code commands, so a running countdown on one page also disables the
        /// code button on the other page.
        /// </summary>
        private bool _isSmsCounting = false; // 短信倒计时中

        /// <summary>
        /// 注册命令
        /// </summary>
        public RelayCommand cmdRegister { get; set; }

        /// <summary>
        /// 登录命令
        /// </summary>
        public RelayCommand<bool> cmdLogin { get; set; }

        /// <summary>
        /// 退出登录命令
        /// </summary>
        public RelayCommand cmdLogout { get; set; }

        /// <summary>
        /// 修改密码命令
        /// </summary>
        public RelayCommand cmdModifyPwd { get; set; }

        /// <summary>
        /// 找回密码命令
        /// </summary>
        public RelayCommand cmdFindBack { get; set; }

        /// <summary>
        /// 注册获取验证码命令
        /// </summary>
        public RelayCommand cmdRegisterYzm { get; set; }

        /// <summary>
        /// 找回密码获取验证码命令
        /// </summary>
        public RelayCommand cmdFindBackPwdYzm { get; set; }

        /// <summary>
        /// 注册登录页-取消按钮
        /// </summary>
        public RelayCommand cmdCancel { get; set; }

        #region 属性绑定

        private string _LoginUserName;
        private string _RegisterUserName;
        private string _RegisterYzm;
        private string _ModifyPwdUserName;
        private string _FindBackUserName;
        private string _FindBackPwdYzm;
        private bool _IsSavePwd;

        /// <summary>
        /// 登录界面绑定手机号
        /// </summary>
        public string LoginUserName
        {
            get { return _LoginUserName; }
            set
            {
                _LoginUserName = value;
                base.RaisePropertyChanged(() => LoginUserName);
                // cmdLogin's CanExecute runs LoginVerify, which reads this name. The null check
                // covers a set before Init has built the command. Password edits pass through no
                // setter here, so they trigger no such re-check.
                cmdLogin?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 注册界面绑定手机号
        /// </summary>
        public string RegisterUserName
        {
            get { return _RegisterUserName; }
            set
            {
                _RegisterUserName = value;
                base.RaisePropertyChanged(() => RegisterUserName);
                cmdRegister?.RaiseCanExecuteChanged();
                // The registration code button depends only on the phone number being valid, so it
                // is re-checked here as well as the register button.
                cmdRegisterYzm?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 注册界面绑定验证码
        /// </summary>
        public string RegisterYzm
        {
            get { return _RegisterYzm; }
            set
            {
                _RegisterYzm = value;
                base.RaisePropertyChanged(() => RegisterYzm);
                // The code matters only to registration itself, not to requesting a new SMS.
                cmdRegister?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 修改密码界面绑定手机号
        /// </summary>
        public string ModifyPwdUserName
        {
            get { return _ModifyPwdUserName; }
            set
            {
                _ModifyPwdUserName = value;
                base.RaisePropertyChanged(() => ModifyPwdUserName);
                cmdModifyPwd?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 找回密码界面绑定手机号
        /// </summary>
        public string FindBackUserName
        {
            get { return _FindBackUserName; }
            set
            {
                _FindBackUserName = value;
                base.RaisePropertyChanged(() => FindBackUserName);
                cmdFindBack?.RaiseCanExecuteChanged();
                // Same pairing as the registration page: the phone number drives both the submit
                // button and the code button.
                cmdFindBackPwdYzm?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 找回密码界面绑定验证码
        /// </summary>
        public string FindBackPwdYzm
        {
            get { return _FindBackPwdYzm; }
            set
            {
                _FindBackPwdYzm = value;
                base.RaisePropertyChanged(() => FindBackPwdYzm);
                cmdFindBack?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 是否保存密码
        /// </summary>
        public bool IsSavePwd
        {
            get { return _IsSavePwd; }
            set
            {
                _IsSavePwd = value;
                // No command depends on this flag; it is read only after a successful login or
                // registration.
                base.RaisePropertyChanged(() => IsSavePwd);
            }
        }

        #endregion

        /// <summary>
        /// The view must already hold its controls, because Init focuses them and may write the
        /// saved password into one.
        /// </summary>
        public vmLogin(LoginView view)
        {
            _view = view;

            Init();
        }

        /// <summary>
        /// 执行注册
        /// </summary>
        public async void ExeRegister()
        {
            // CanExecute runs the same check, but it is repeated here so a direct call or a stale
            // enabled state still cannot send invalid input.
            string ErrMessage = RegisterVerify();
            if (!Utils.IsNullOrWhiteSpace(ErrMessage))
            {
                new DialogErrorView(ErrMessage, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }
            // Set before the await so the register button stays disabled while the request is
            // pending.
            _isProcessing = true;
            cmdRegister.RaiseCanExecuteChanged();

            ApiResult Result = await UserApiService.RegisterAsync(RegisterUserName, _view.RegisterPwd.Password, RegisterYzm);
            if (Result.Code == 200)
            {
                HandyControl.Controls.Growl.SuccessGlobal("注册成功，已登录！");
                Utils.WriteAppConfig("UserName", RegisterUserName.Trim()); // 自动登录读取 UserName/UserPwd 这一对
                // True stores the encrypted password. False deletes any stored one, so the next
                // Init cannot prefill an older password.
                if (IsSavePwd)
                {
                    Utils.WriteAppConfig("UserPwd", EncryptHelper.AESEncrypt(_view.RegisterPwd.Password.Trim()));
                }
                else
                {
                    Utils.RemoveAppConfig("UserPwd");
                }
                _view.Close();
            }
            else
            {
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            // Reached after both success and failure, which re-enables the button whether or not
            // the view was closed.
            _isProcessing = false;
            cmdRegister.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 执行登录
        /// </summary>
        /// <param name="IsInit"></param>
        public async void ExeLogin(bool IsInit = false)
        {
            // IsInit true is used when login runs without a user click. It skips the busy flag and
            // hides server errors, but a failed input check still shows a dialog.
            string ErrMessage = LoginVerify();
            if (!Utils.IsNullOrWhiteSpace(ErrMessage))
            {
                new DialogErrorView(ErrMessage, HintType.Error).ShowDialog();
                return;
            }
            // In init mode the busy flag is left alone, so no button greys out during the call.
            if (!IsInit)
            {
                _isProcessing = true;
                cmdLogin.RaiseCanExecuteChanged();
            }

            ApiResult Result = await UserApiService.LoginAsync(LoginUserName, _view.LoginPwd.Password);
            if (Result.Code == 200)
            {
                // The name is saved only after the server accepts the login, so a failed attempt
                // keeps the previous stored name.
                Utils.WriteAppConfig("UserName", LoginUserName.Trim());
                HandyControl.Controls.Growl.SuccessGlobal("登录成功！");
                if(IsSavePwd)
                {
                    Utils.WriteAppConfig("UserPwd", EncryptHelper.AESEncrypt(_view.LoginPwd.Password.Trim()));
                }
                else
                {
                    Utils.RemoveAppConfig("UserPwd");
                }

                _view.Close();
            }
            else if(!IsInit)
            {
                // A server failure in init mode is silent and leaves the window open for manual
                // entry.
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            if (!IsInit)
            {
                _isProcessing = false;
                cmdLogin.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        private void ExeLogout()
        {
            // Clears the shared session state. UserName stays in config, so the next Init still
            // prefills the phone number, while the stored password is removed.
            Config.LoginUser = null;
            Config.Token = null;
            Config.IsAdmin = false;

            Utils.RemoveAppConfig("UserPwd");
            _view.Close();
        }

        /// <summary>
        /// 执行修改密码
        /// </summary>
        public async void ExeModifyPwd()
        {
            // App config is not touched here, so a password saved earlier stays stored after a
            // successful change.
            string ErrMessage = ModifyPwdVerify();
            if (!Utils.IsNullOrWhiteSpace(ErrMessage))
            {
                new DialogErrorView(ErrMessage, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }
            _isProcessing = true;
            cmdModifyPwd.RaiseCanExecuteChanged();

            ApiResult Result = await UserApiService.ModifyPwdAsync(ModifyPwdUserName, _view.ModifyOldPwd.Password, _view.ModifyNewPwd.Password);
            if (Result.Code == 200)
            {
                HandyControl.Controls.Growl.SuccessGlobal("密码修改成功！");
                _view.Close();
            }
            else
            {
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            _isProcessing = false;
            cmdModifyPwd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 执行找回密码
        /// </summary>
        public async void ExeFindBack()
        {
            // Like the password change, success only closes the view; the user must then log in
            // with the new password.
            string ErrMessage = FindBackVerify();
            if (!Utils.IsNullOrWhiteSpace(ErrMessage))
            {
                new DialogErrorView(ErrMessage, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }
            _isProcessing = true;
            cmdFindBack.RaiseCanExecuteChanged();

            ApiResult Result = await UserApiService.ForgotPasswordAsync(FindBackUserName, _view.FindBackPwd.Password, FindBackPwdYzm);
            if (Result.Code == 200)
            {
                HandyControl.Controls.Growl.SuccessGlobal("密码已找回，请登录！");
                _view.Close();
            }
            else
            {
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            _isProcessing = false;
            cmdFindBack.RaiseCanExecuteChanged();
        }

        #region 获取验证码

        /// <summary>
        /// 获取注册验证码
        /// </summary>
        private async void ExeRegisterYzm()
        {
            // Same phone check as CanExecute, repeated in case the command runs while the bound
            // number is invalid.
            if (Utils.IsNullOrWhiteSpace(RegisterUserName) || !Utils.IsPhoneNumber(RegisterUserName))
            {
                new DialogErrorView("请输入正确的手机号！", HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }

            // Set before the SMS request is awaited, so repeated clicks cannot send a second code
            // while the first is in flight.
            _isSmsCounting = true;
            cmdRegisterYzm.RaiseCanExecuteChanged();

            // The button shows 60 during the request; the loop then counts 59 down to 1 at
            // one-second steps. After the 1 has shown for a second, the label returns to its text,
            // about 59 seconds after a successful send.
            _view.btnRegisterYzm.Content = 60;
            ApiResult Result = await SmsApiService.SendSmsCodeAsync(RegisterUserName);
            if (Result.Code == 200)
            {
                _view.txtRegisterYzm.Focus();
                // The countdown runs on a pool thread, and every button change is marshalled
                // through the Dispatcher because the button belongs to the UI thread. Awaiting it
                // keeps this method pending until the countdown ends.
                await Task.Run(async () =>
                {
                    for (int I = 59; I > 0; I--)
                    {
                        App.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Dispatcher.Invoke waits for this to run, so the captured loop
                            // variable is read before the next decrement changes it.
                            _view.btnRegisterYzm.Content = I;
                        }));
                        await Task.Delay(1000);
                    }
                    App.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _view.btnRegisterYzm.Content = "获取验证码";
                        // The flag is cleared on the UI thread together with the label, so the
                        // button re-enables only once its text is restored.
                        _isSmsCounting = false;
                        cmdRegisterYzm.RaiseCanExecuteChanged();
                    }));
                });
            }
            else
            {
                // On a failed send the countdown never starts, so the label and flag are reset at
                // once and a retry is possible.
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                _view.btnRegisterYzm.Content = "获取验证码";
                _isSmsCounting = false;
                cmdRegisterYzm.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 获取找回密码验证码
        /// </summary>
        private async void ExeFindBackPwdYzm()
        {
            // Mirrors the registration code request, using the find-back number, button and code
            // box.
            if (Utils.IsNullOrWhiteSpace(FindBackUserName) || !Utils.IsPhoneNumber(FindBackUserName))
            {
                new DialogErrorView("请输入正确的手机号！", HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }

            _isSmsCounting = true;
            cmdFindBackPwdYzm.RaiseCanExecuteChanged();

            // Same timing as the registration countdown: 60 during the request, then 59 to 1, then
            // the label text.
            _view.btnFindBackYzm.Content = 60;
            ApiResult Result = await SmsApiService.SendSmsCodeAsync(FindBackUserName);
            if (Result.Code == 200)
            {
                _view.txtFindBackYzm.Focus();
                await Task.Run(async () =>
                {
                    for (int I = 59; I > 0; I--)
                    {
                        App.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            _view.btnFindBackYzm.Content = I;
                        }));
                        await Task.Delay(1000);
                    }
                    App.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _view.btnFindBackYzm.Content = "获取验证码";
                        _isSmsCounting = false;
                        cmdFindBackPwdYzm.RaiseCanExecuteChanged();
                    }));
                });
            }
            else
            {
                new DialogErrorView(Result.Msg, HintType.Error) { Owner = Application.Current.MainWindow }.ShowDialog();
                _view.btnFindBackYzm.Content = "获取验证码";
                _isSmsCounting = false;
                cmdFindBackPwdYzm.RaiseCanExecuteChanged();
            }
        }

        #endregion

        /// <summary>
        /// 注册登录页-取消按钮
        /// </summary>
        private void ExeCancel()
        {
             // Closes the view without touching app config or session state.
             _view.Close();
        }

        #region 初始化
        /// <summary>
        /// 初始化
        /// </summary>
        public bool Init()
        {
            // All commands are created here, before any property set below, so from this point the
            // setters' CanExecute refresh calls reach real commands. The trailing false is
            // MvvmLight's keepTargetAlive flag.
            cmdRegister = new RelayCommand(() => ExeRegister(),
                () =>
                {
                    return !_isProcessing && Utils.IsNullOrWhiteSpace(RegisterVerify());
                }, false);

            // The bool command parameter becomes ExeLogin's IsInit; CanExecute ignores it.
            cmdLogin = new RelayCommand<bool>((isInit) => ExeLogin(isInit),
                (_) =>
                {
                    return !_isProcessing && Utils.IsNullOrWhiteSpace(LoginVerify());
                }, false);

            // Logout needs no input, only that no other operation is busy.
            cmdLogout = new RelayCommand(() => ExeLogout(),
                () =>
                {
                    return !_isProcessing;
                }, false);

            cmdModifyPwd = new RelayCommand(() => ExeModifyPwd(),
                () =>
                {
                    return !_isProcessing && Utils.IsNullOrWhiteSpace(ModifyPwdVerify());
                }, false);

            cmdFindBack = new RelayCommand(() => ExeFindBack(),
                () =>
                {
                    return !_isProcessing && Utils.IsNullOrWhiteSpace(FindBackVerify());
                }, false);

            // The SMS commands ignore _isProcessing, so a code can be requested while a submit is
            // pending.
            cmdRegisterYzm = new RelayCommand(() => ExeRegisterYzm(),
                () =>
                {
                    return !_isSmsCounting && !Utils.IsNullOrWhiteSpace(RegisterUserName) && Utils.IsPhoneNumber(RegisterUserName);
                }, false);

            cmdFindBackPwdYzm = new RelayCommand(() => ExeFindBackPwdYzm(),
                () =>
                {
                    return !_isSmsCounting && !Utils.IsNullOrWhiteSpace(FindBackUserName) && Utils.IsPhoneNumber(FindBackUserName);
                }, false);

            cmdCancel = new RelayCommand(() => ExeCancel(), false);

            // Defaults to saving on every open, whatever was chosen last time.
            IsSavePwd = true;

            // Goes through the property setter, which also re-checks cmdLogin now that it exists.
            LoginUserName = Utils.ReadAppConfig("UserName");

            #region 输入框获取焦点

            // An empty stored name puts the cursor in the name field. Otherwise the cursor goes to
            // the password box, since the name is already filled.
            if (Utils.IsNullOrWhiteSpace(LoginUserName))
            {
                _view.txtLoginUserName.Focus();
            }
            else
            {
                _view.LoginPwd.Focus();
            }

            #endregion

            #region 读取和填写保存的密码

            // The stored value is encrypted by EncryptHelper.AESEncrypt at login or registration,
            // and is decrypted here into the password box.
            string savedPwd = Utils.ReadAppConfig("UserPwd");
            if (!Utils.IsNullOrWhiteSpace(savedPwd))
            {
                _view.LoginPwd.Password = EncryptHelper.AESDecrypt(savedPwd);
            }
            #endregion

            // Every path reaches this line, so the result is always true.
            return true;
        }
        #endregion

        #region 数据验证

        /// <summary>
        /// 注册输入数据验证
        /// </summary>
        private string RegisterVerify()
        {
            // Checks run in order and the first failure wins. Example: a valid phone with a
            // 5-character password gives the length message and the code is never checked. Length
            // is counted in characters, from 6 to 32 inclusive.
            string ErrMessage = "";
            if (Utils.IsNullOrWhiteSpace(RegisterUserName) || Utils.IsNullOrWhiteSpace(_view.RegisterPwd.Password))
            {
                ErrMessage = "请输入要注册的手机号和密码！";
            }
            else if (!Utils.IsPhoneNumber(RegisterUserName))
            {
                ErrMessage = "请输入正确的手机号！";
            }
            else if (_view.RegisterPwd.Password.Length < 6 || _view.RegisterPwd.Password.Length > 32)
            {
                ErrMessage = "密码位数不正确！";
            }
            else if (Utils.IsNullOrWhiteSpace(RegisterYzm) || RegisterYzm.Length != 6)
            {
                // Returns at once instead of assigning, which has the same effect as falling
                // through.
                return "请输入正确的验证码！";
            }
            return ErrMessage;
        }

        /// <summary>
        /// 登录输入数据验证
        /// </summary>
        private string LoginVerify()
        {
            // Same order as registration without the code step: missing fields, phone format, then
            // password length.
            string ErrMessage = "";
            if (Utils.IsNullOrWhiteSpace(LoginUserName) || Utils.IsNullOrWhiteSpace(_view.LoginPwd.Password))
            {
                ErrMessage = "请输入要登录的手机号和密码！";
            }
            else if (!Utils.IsPhoneNumber(LoginUserName))
            {
                ErrMessage = "请输入正确的手机号！";
            }
            else if (_view.LoginPwd.Password.Length < 6 || _view.LoginPwd.Password.Length > 32)
            {
                ErrMessage = "密码位数不正确！";
            }
            return ErrMessage;
        }

        /// <summary>
        /// 修改密码输入数据验证
        /// </summary>
        private string ModifyPwdVerify()
        {
            string ErrMessage = "";
            // Both passwords must be present and 6 to 32 characters long; nothing here checks that
            // the new one differs from the old.
            if (Utils.IsNullOrWhiteSpace(ModifyPwdUserName) || Utils.IsNullOrWhiteSpace(_view.ModifyOldPwd.Password) || Utils.IsNullOrWhiteSpace(_view.ModifyNewPwd.Password))
            {
                ErrMessage = "请输入要修改密码的手机号和密码！";
            }
            else if (!Utils.IsPhoneNumber(ModifyPwdUserName))
            {
                ErrMessage = "请输入正确的手机号！";
            }
            else if (_view.ModifyOldPwd.Password.Length < 6 || _view.ModifyOldPwd.Password.Length > 32 ||
                _view.ModifyNewPwd.Password.Length < 6 || _view.ModifyNewPwd.Password.Length > 32)
            {
                ErrMessage = "密码位数不正确！";
            }
            return ErrMessage;
        }

        /// <summary>
        /// 找回密码输入数据验证
        /// </summary>
        private string FindBackVerify()
        {
            // Same order as registration: missing fields, phone format, new password length, then
            // a 6-character code.
            string ErrMessage = "";
            if (Utils.IsNullOrWhiteSpace(FindBackUserName) || Utils.IsNullOrWhiteSpace(_view.FindBackPwd.Password))
            {
                ErrMessage = "请输入要找回的手机号和新密码！";
            }
            else if (!Utils.IsPhoneNumber(FindBackUserName))
            {
                ErrMessage = "请输入正确的手机号！";
            }
            else if (_view.FindBackPwd.Password.Length < 6 || _view.FindBackPwd.Password.Length > 32)
            {
                ErrMessage = "新密码位数不正确！";
            }
            else if (Utils.IsNullOrWhiteSpace(FindBackPwdYzm) || FindBackPwdYzm.Length != 6)
            {
                return "请输入正确的验证码！";
            }
            return ErrMessage;
        }

        #endregion
    }
}
