/*
 * Lets code written for a single progress dialog drive one row of a batch dialog instead. Each
 * adapter is tied to one window index, so file progress goes to that row and detail text goes to
 * the shared overall line.
 */
namespace pelsaTia.Client.Views
{
    internal class BatchWindowAdapter : vmDialogProgress
    {
        private readonly vmDialogBatchProgress _batch;
        private readonly int _windowIndex;

        public BatchWindowAdapter(vmDialogBatchProgress batch, int windowIndex)
        {
            _batch = batch;
            _windowIndex = windowIndex;
        }

        /// <summary>
        /// The progress value is ignored here, and only a non-null detail is forwarded.
        /// </summary>
        public override void UpdateProgress(double progress, string detail = null)
        {
            // 把详情更新到批量进度的总体信息中
            if (detail != null)
            {
                _batch.UpdateOverall(detail);
            }
        }

        public override void UpdateDetail(string detail)
        {
            // 批量模式不显示详情
        }

        public override void UpdateMessage(string message)
        {
            // 批量模式不显示消息
        }

        public override void UpdateFileProgress(double pct)
        {
            _batch.SetItemProgressOnly(_windowIndex, pct);
        }
    }
}
