using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 确认对话框 ViewModel。两个命令都先设置 Result 再触发 Close，
    /// 视图在 Close 时关闭，调用方关闭后读取 Result。
    /// </summary>
    public class vmDialogConfirmed : ViewModelBase
    {
        #region 属性
        private string _Message;
        public string Message
        {
            get { return _Message; }
            set { _Message = value; RaisePropertyChanged(() => Message); }
        }

        private bool _Result;
        /// <summary>确定为 true；取消或直接关闭窗口为 false</summary>
        public bool Result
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

        public vmDialogConfirmed()
        {
            cmdOK = new RelayCommand(ExeOK);
            cmdCancel = new RelayCommand(ExeCancel);
        }

        private void ExeOK()
        {
            Result = true;
            Close?.Invoke();
        }

        private void ExeCancel()
        {
            Result = false;
            Close?.Invoke();
        }
    }
}
