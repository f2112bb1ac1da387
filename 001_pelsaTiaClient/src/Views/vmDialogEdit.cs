/*
 * Dialog view model holding a title and a content string. Result starts as "Cancel", and each of
 * the two commands sets Result to "OK" or "Cancel" and then raises Close, so the owner reads
 * Result once the dialog closes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;

namespace pelsaTia.Client.Views
{
    public class vmDialogEdit : ViewModelBase
    {
        #region 属性
        private string _txtTitle;
        public string txtTitle
        {
            get { return _txtTitle; }
            set { _txtTitle = value; RaisePropertyChanged(() => txtTitle); }
        }

        private string _txtContent;
        public string txtContent
        {
            get { return _txtContent; }
            set { _txtContent = value; RaisePropertyChanged(() => txtContent); }
        }

        private string _Result;
        /// <summary>返回结果: "OK" 或 "Cancel"</summary>
        public string Result
        {
            get { return _Result; }
            set { _Result = value; RaisePropertyChanged(() => Result); }
        }
        #endregion

        #region 命令
        public RelayCommand cmdOK { get; set; }
        public RelayCommand cmdCancel { get; set; }
        #endregion

        #region 事件
        public event Action Close;
        #endregion

        public vmDialogEdit()
        {
            // Preset so a dialog closed without either command still reads as cancelled.
            Result = "Cancel";
            cmdOK = new RelayCommand(ExeOK);
            cmdCancel = new RelayCommand(ExeCancel);
        }

        private void ExeOK()
        {
            Result = "OK";
            // Result is set before Close is raised, so a Close handler already sees the final
            // value; with no subscriber the Result is only recorded.
            Close?.Invoke();
        }

        private void ExeCancel()
        {
            Result = "Cancel";
            Close?.Invoke();
        }
    }
}
