/*
 * Forwards local keyboard input to the active remote session through vmMain. Keys arrive from a
 * low-level hook and from window key and text events. The window also saves and restores its
 * bounds in app config. It runs a server-group TreeView with Ctrl multi-selection, context menus
 * and drag-and-drop, which move or reorder devices and groups and then save the groups with
 * GroupHelper.Save. Mouse-down records the drag seed, the drag start point and
 * vm.clickedParentGroup, which mouse-move, drop and move handlers later read. The constructor must
 * create the vm before StandaloneWindowManager; the hook is installed last and disposed on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pelsaTia.Client.Common;
using pelsaTia.Client.Core;
using pelsaTia.Share;

namespace pelsaTia.Client.Views
{
    public partial class MainView : Window
    {
        /// <summary>
        /// Lives as long as the window: it gets its callback and is installed at the end of the
        /// constructor, and is disposed in Window_Closing.
        /// </summary>
        private readonly KeyboardHook _keyboardHook = new KeyboardHook();
        /// <summary>
        /// Assigned only in the constructor, after _vm exists, because the manager is built from
        /// the vm.
        /// </summary>
        private readonly StandaloneWindowManager _standaloneMgr; 
        /// <summary>
        /// Keys are the Ctrl multi-selection; each value is the TreeViewItem whose IsMultiSel
        /// highlight must be cleared when that server leaves the set.
        /// </summary>
        private readonly Dictionary<ServerInfo, TreeViewItem> _multiSelContainers = new Dictionary<ServerInfo, TreeViewItem>();

        // 键盘钩子回调: 有活动会话且本程序窗口在前台时, 把按键转发给被控端
        private bool OnHookKey(int vk, int scan, bool extended, bool isDown)
        {
            // The return value tells the hook whether to swallow the key: true only when a session
            // is active and the main window or a standalone window is active. Otherwise false lets
            // the key reach local applications.
            var vm = this.DataContext as vmMain;
            if (vm != null && vm.HasActiveSession && IsRemoteWindowForeground())
            {
                // Bit 1 marks an extended key, and key-up also sets bit 2. So an extended key-up
                // sends flags 3, a normal key-up sends 2, and key-downs send 0 or 1.
                int flags = extended ? 1 : 0;
                if (isDown)
                    vm.SendKeyDown(vk, scan, flags);
                else
                    vm.SendKeyUp(vk, scan, flags | 2);
                return true; // 吞掉按键
            }
            return false;
        }

        // 判断主窗口或任一独立窗口是否处于激活状态
        private bool IsRemoteWindowForeground()
        {
            // The main window is checked first; only when it is inactive is the standalone window
            // manager asked.
            if (this.IsActive) return true;
            return _standaloneMgr.HasForegroundWindow();
        }

        public MainView()
        {
            // Must run first so btnArrange and the named menu items exist before the loop below
            // touches them.
            InitializeComponent();
            // 给"布局"按钮菜单里的 MenuItem 打上 Tag, 方便 miArrange_Click 区分自动 vs 1-10 列
            foreach (var item in btnArrange.ContextMenu.Items)
            {
                // Every menu item becomes checkable and unchecked; afterwards only miArrangeAuto
                // is checked, so the layout menu starts in auto mode.
                if (item is MenuItem mi)
                {
                    mi.IsCheckable = true;
                    mi.IsChecked = false;
                    // "miArrangeAuto" Tag=null 代表自动, miArrange1 Tag=1 ... 以此类推
                    if (mi.Name != null && mi.Name.StartsWith("miArrange"))
                    {
                        // Example: "miArrange7" leaves the suffix "7", so Tag becomes 7.
                        // "miArrangeAuto" fails to parse and "miArrange12" is out of range, so
                        // neither gets a Tag here, and miArrange_Click treats them as auto.
                        if (int.TryParse(mi.Name.Substring("miArrange".Length), out int col) && col >= 1 && col <= 10)
                            mi.Tag = col;
                    }
                }
            }
            miArrangeAuto.IsChecked = true;

            // The vm is created with this window and stored before anything that depends on it is
            // built.
            _vm = new vmMain(this);
            // StandaloneWindowManager 依赖 vm, 必须在 vm 创建之后再创建
            _standaloneMgr = new StandaloneWindowManager(_vm);
            // Handlers throughout this class read the vm back with DataContext as vmMain.
            DataContext = _vm;

            // 远端会话断开 -> 关掉这台机器的独立窗口
            _vm.SessionDisconnected += peerId => _standaloneMgr.Close(peerId);

            // 请求把会话弹出为独立窗口
            _vm.StandaloneRequested += session => _standaloneMgr.Detach(session);

            // vm 请求打开登录界面
            _vm.OpenLoginViewRequested += OpenLoginView;

            // 注册被踢下线与接口错误回调
            HttpClientHelper.OnKickedOut += OnKickedOutHandler;
            // Both events are static on HttpClientHelper, and the two handlers marshal to the UI
            // thread before touching any UI.
            HttpClientHelper.OnApiError += OnApiErrorHandler;

            // 恢复上次的窗口尺寸(没记过就用 XAML 里的默认). 尺寸必须在最小尺寸与虚拟屏幕范围之间,
            // 位置超出屏幕范围(至少要露出一部分标题栏)时不恢复.
            Loaded += (s, _) =>
            {
                // Any failure while reading or parsing the config is swallowed, leaving the XAML
                // size and position in place.
                try
                {
                    var savedWidth = Utils.ReadAppConfig("MainWindowWidth");
                    var savedHeight = Utils.ReadAppConfig("MainWindowHeight");
                    // Size is restored only when both values parse and lie between
                    // MinWidth/MinHeight and the virtual screen size.
                    if (double.TryParse(savedWidth, out var w) && double.TryParse(savedHeight, out var h)
                        && w >= MinWidth && h >= MinHeight
                        && w <= SystemParameters.VirtualScreenWidth && h <= SystemParameters.VirtualScreenHeight)
                    {
                        Width = w;
                        Height = h;
                    }

                    var savedLeft = Utils.ReadAppConfig("MainWindowLeft");
                    var savedTop = Utils.ReadAppConfig("MainWindowTop");
                    // Size is applied before this check on purpose, because the bounds below use
                    // the restored Width and Height. Example: Width 1000 on a 0..1920 screen
                    // accepts Left from -920 to 1840, so at least 80 px stays visible horizontally
                    // and 40 px vertically.
                    if (double.TryParse(savedLeft, out var l) && double.TryParse(savedTop, out var t))
                    {
                        var minX = SystemParameters.VirtualScreenLeft;
                        var minY = SystemParameters.VirtualScreenTop;
                        var maxX = minX + SystemParameters.VirtualScreenWidth;
                        var maxY = minY + SystemParameters.VirtualScreenHeight;
                        // 至少露出一个标题栏高度, 否则用户抓不到
                        if (l >= minX - (Width - 80) && l <= maxX - 80 &&
                            t >= minY - (Height - 40) && t <= maxY - 40)
                        {
                            this.Left = l;
                            this.Top = t;
                        }
                    }
                }
                catch { }
            };

            // 安装键盘钩子，以捕获并拦截本机上输入的 Alt+Tab 等系统快捷键
            _keyboardHook.OnHookKey = OnHookKey;
            _keyboardHook.Install();
        }

        // 由于 HttpClientHelper 静态事件处理会在后台线程调用，故使用 Dispatcher.Invoke 于 UI 线程弹出对话框
        private void OnApiErrorHandler(string msg)
        {
            // Invoke runs the lambda synchronously on the UI thread, so the background caller
            // waits until the notification has been shown.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // If the Growl notification throws, the message falls back to a modal
                    // MessageBox.
                    HandyControl.Controls.Growl.Warning(msg);
                }
                catch
                {
                    MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        }

        // 由于 HttpClientHelper 静态事件处理会在后台线程调用，故使用 Dispatcher.Invoke 于 UI 线程弹出对话框
        private void OnKickedOutHandler(string msg)
        {
            this.Dispatcher.Invoke(() =>
            {
                // The login state is refreshed before the modal dialog, so the UI already shows
                // the logged-out state while the warning is visible.
                _vm.UpdateLoginState(); // 立即刷新登录状态UI
                var dlg = new DialogErrorView(msg, HintType.Warning) { Owner = this };
                // ShowDialog blocks, so the login view opens only after the user closes the
                // warning.
                dlg.ShowDialog();

                // 被踢下线后立即打开登录界面
                OpenLoginView("tabLogin");
            });
        }

        /// <summary>
        /// 打开登录界面 (只能通过 UI 线程调用) <br/>
        /// tabName 是想要默认打开的选项卡
        /// </summary>
        private void OpenLoginView(string tabName)
        {
            // Owner ties the modal login view to this window.
            var login = new LoginView { Owner = this };
            // FindName searches the login view's namescope. An unknown tab name yields null and
            // the view's default tab stays selected.
            var tabItem = login.FindName(tabName) as TabItem;
            if (tabItem != null)
            {
                tabItem.IsSelected = true;
            }
            // Blocks until the login view closes; the login state is then refreshed, whatever the
            // user did.
            login.ShowDialog();
            _vm.UpdateLoginState();
        }

        /// <summary>
        /// Created in the constructor and used directly by menu handlers; other handlers go through
        /// DataContext.
        /// </summary>
        private vmMain _vm;
        /// <summary>
        /// Captured with GetPosition(null) on left mouse-down and compared with later positions to
        /// detect the start of a drag.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set on mouse-down on a group other than "所有电脑"; at most one of these two seeds is
        /// non-null, and both are cleared after each drag.
        /// </summary>
        private ServerGroup _draggedGroup;
        /// <summary>
        /// Set on mouse-down on a server node; used as the drag payload unless a larger
        /// multi-selection includes it.
        /// </summary>
        private ServerInfo _draggedServer;

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DataContext is vmMain vm)
            {
                // 窗口尺寸变化后, 等布局完成再重算单元格尺寸.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Loaded priority runs after the layout pass, so RecalcCellSize sees the new
                    // cell area sizes.
                    vm.RecalcCellSize();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 程序退出时, 将最后的窗口尺寸存入配置文件.
            try
            {
                // RestoreBounds gives the normal-state bounds even when the window is maximized or
                // minimized, so the maximized size is not saved.
                var r = this.RestoreBounds;
                // Values are truncated to int. Bounds below the minimum size are not written, so
                // the previous saved values stay in the config.
                if (r.Width >= MinWidth && r.Height >= MinHeight)
                {
                    Utils.WriteAppConfig("MainWindowWidth", ((int)r.Width).ToString());
                    Utils.WriteAppConfig("MainWindowHeight", ((int)r.Height).ToString());
                    Utils.WriteAppConfig("MainWindowLeft", ((int)r.X).ToString());
                    Utils.WriteAppConfig("MainWindowTop", ((int)r.Y).ToString());
                }
            }
            catch { }

            // The hook is disposed first, and any exception is ignored so the offline report and
            // cleanup still run.
            try { _keyboardHook.Dispose(); } catch { }
            // Runs synchronously, so the window finishes closing only after it returns.
            ClientReporter.ReportOfflineSync();
            (DataContext as vmMain)?.Cleanup();
        }

        /// <summary>
        /// 点击布局按钮时, 在按钮下方弹出它的 ContextMenu.
        /// </summary>
        private void btnArrange_Click(object sender, RoutedEventArgs e)
        {
            var menu = this.btnArrange.ContextMenu;
            if (menu == null) return;
            // Anchors the menu under the button instead of at the mouse position.
            menu.PlacementTarget = this.btnArrange;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// 布局菜单单个项被点击 (自动 / 1-10 列).
        /// </summary>
        private void miArrange_Click(object sender, RoutedEventArgs e)
        {
            // Only MenuItems placed directly in a ContextMenu are handled; any other sender is
            // ignored.
            if (!(sender is MenuItem mi) || !(mi.Parent is ContextMenu menu)) return;
            // Unchecks every item and then checks the clicked one, so the menu behaves like a
            // radio group.
            foreach (var item in menu.Items)
            {
                if (item is MenuItem m)
                {
                    m.IsCheckable = true;
                    m.IsChecked = false;
                }
            }
            mi.IsChecked = true;

            // The checkmark still updates when there is no vm; only the layout change is skipped.
            if (_vm == null) return;

            // 整个菜单是勾选式的: 自动排列 / 1 ~ 10 列只有一个被选中.
            if (mi.Tag is int col1to10 && col1to10 >= 1 && col1to10 <= 10)
            {
                // Example: an item with Tag 4 turns auto arrange off, sets 4 columns and
                // recomputes cell sizes at once.
                _vm.IsAutoArrange = false;
                _vm.ArrangeColumns = col1to10;
                // 改列数时实时刷新布局, 不等待任何截图推送.
                _vm.RecalcCellSize();
            }
            else
            {
                // Items without an int Tag in 1..10, such as miArrangeAuto, switch back to
                // automatic arrangement.
                _vm.IsAutoArrange = true;
                _vm.ApplyAutoArrange();
            }
        }

        /// <summary>
        /// "批量连接/断开/粘贴"菜单打开时刷新各菜单项的可用性。
        /// </summary>
        private void ctxMoreAll_Opened(object sender, RoutedEventArgs e)
        {
            (DataContext as vmMain)?.RefreshMoreAllCommandsCanExecute();
        }

        /// <summary>
        /// 滚轮只滚动当前 ScrollViewer 并标记为已处理, 避免滚动穿透到外层 ScrollViewer.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer sv)) return;
            // One wheel notch (Delta 120) moves the offset by 40 units; a positive delta scrolls
            // up and a negative one scrolls down.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 3.0);
            // Marking the event handled stops the default scroll and keeps outer ScrollViewers
            // from scrolling as well.
            e.Handled = true;
        }

        private void ServerScreenCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on a screen cell makes a connected session active and starts connecting an
            // online but unconnected one; an offline session does nothing.
            if (sender is ucServerScreen scr)
            {
                var session = scr.DataContext as ScreenSession;
                if (session != null)
                {
                    var vm = DataContext as vmMain;
                    if (vm != null)
                    {
                        if (session.IsConnected)
                        {
                            // 只设置本地 UI 活动会话
                            vm.SetActiveSession(session.PeerId);
                        }
                        else if (session.IsOnline && !session.IsConnected)
                        {
                            // Passes the session to the vm's connect command as its parameter.
                            vm.cmdConnectSession.Execute(session);
                        }
                    }
                }
            }
        }

        #region 树形菜单右键事件

        /// <summary>
        /// Mirrors the tree selection into vm.selectedItem, which the double-click, context-menu
        /// and command handlers read.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((vmMain)DataContext).selectedItem = e.NewValue;
        }

        // 双击节点 (只处理服务器双击连接)
        private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on the selected item rather than the clicked element, and only a selected
            // server triggers Connect.
            var vm = (vmMain)DataContext;
            if (vm.selectedItem is ServerInfo)
                vm.Connect();
        }

        private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 向上寻找原始触发的 TreeViewItem
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the element that was hit until it reaches the
            // enclosing TreeViewItem.
            while (originalSource != null && !(originalSource is TreeViewItem))
            {
                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
            }

            if (originalSource is TreeViewItem item)
            {
                var vm = DataContext as vmMain;
                if (vm != null)
                {
                    // Reset first, so that a right-click on a group does not keep the source group
                    // from an earlier click.
                    vm.clickedParentGroup = null;
                    if (item.DataContext is ServerInfo)
                    {
                        // A source group is recorded only for server nodes. For group nodes
                        // clickedParentGroup stays null.
                        vm.clickedParentGroup = FindParentGroup(item);
                    }
                }

                // 多选逻辑:
                // 右键命中在 multi 里 → 保留 multi, 供菜单命中
                // 右键命中在 multi 外 → 清空 multi, 让菜单仍作用于右键那一项(单选体验)
                if (item.DataContext is ServerInfo clickedServer)
                {
                    // Keeps the multi-selection only when the right-clicked server belongs to it,
                    // so the menu then acts on the whole batch.
                    if (!IsInMultiSel(clickedServer)) ClearMultiSel();
                }
                else
                {
                    ClearMultiSel();
                }

                // Selecting the item here updates vm.selectedItem through SelectedItemChanged
                // before the context menu opens and reads it.
                item.IsSelected = true;
                item.Focus();
                e.Handled = true;
            }
        }
        #endregion

        #region 树形节点右键菜单点击事件
        /// <summary>
        /// Menu items are shown, hidden and enabled from vm.selectedItem, vm.clickedParentGroup and
        /// the multi-selection, all set by the right-click handler.
        /// </summary>
        private void TreeContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as vmMain;
            var target = vm?.selectedItem;

            if (target is ServerInfo server)
            {
                miEditGroup.Visibility = Visibility.Collapsed;
                // "所有电脑"底下的服务器只有离线时才允许删除
                bool canDelete = false;
                // Example: under "所有电脑" an online server cannot be deleted but an offline one can;
                // under any other group deletion is always shown. With no recorded parent, delete
                // stays hidden.
                if (vm.clickedParentGroup != null)
                {
                    if (vm.clickedParentGroup.GroupName == "所有电脑")
                        canDelete = !server.IsOnline;
                    else
                        canDelete = true;
                }
                miDelete.Visibility = canDelete ? Visibility.Visible : Visibility.Collapsed;
                miRemark.Visibility = Visibility.Visible;

                // 唤醒/远程操控系列菜单按"单台"语义设计, 多选时隐藏避免误导.
                miWake.Visibility = IsInMultiSel(server) ? Visibility.Collapsed : Visibility.Visible;
                // Wake is enabled only when the device has a MAC address and is neither online nor
                // connected.
                miWake.IsEnabled = !string.IsNullOrWhiteSpace(server.Mac) && !server.IsOnline && !server.IsConnected;

                bool isMultiCtx = IsInMultiSel(server);
                miRestart.Visibility = isMultiCtx ? Visibility.Collapsed : Visibility.Visible;
                miLogoff.Visibility = isMultiCtx ? Visibility.Collapsed : Visibility.Visible;
                miShutdown.Visibility = isMultiCtx ? Visibility.Collapsed : Visibility.Visible;
                // 只有存在该 IP 的会话时才允许重启/注销/关机.
                bool hasSession = vm.FindSessionByIp(server.Ip) != null;
                // Restart, logoff and shutdown are enabled only when the vm finds a session for
                // this server's IP.
                miRestart.IsEnabled = hasSession;
                miLogoff.IsEnabled = hasSession;
                miShutdown.IsEnabled = hasSession;

                // 多选右键时, "移动到"按整批选中的设备判定, 单选时只按当前右键的设备判定.
                List<ServerInfo> moveTargets;
                // A server outside the multi-selection is moved on its own, even if other servers
                // are selected.
                if (!IsInMultiSel(server))
                {
                    moveTargets = new List<ServerInfo> { server };
                }
                else
                {
                    // Copies the keys so the menu closures hold a fixed list that later selection
                    // changes do not alter.
                    moveTargets = new List<ServerInfo>(_multiSelContainers.Keys);
                }
                BuildMoveToMenu(moveTargets);
            }
            else
            {
                // Groups, and any other node type, get group-only items; all server-specific items
                // are hidden.
                miEditGroup.Visibility = Visibility.Visible;
                // 组右键"删除"恒显示, "所有电脑"例外(它是默认分组)
                miDelete.Visibility = (target is ServerGroup tg && tg.GroupName == "所有电脑")
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                miRemark.Visibility = Visibility.Collapsed;
                miMoveTo.Visibility = Visibility.Collapsed;
                miWake.Visibility = Visibility.Collapsed;
                miRestart.Visibility = Visibility.Collapsed;
                miLogoff.Visibility = Visibility.Collapsed;
                miShutdown.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 构建/刷新"移动到..."子菜单: 列出除 "所有电脑" 之外的所有分组,
        /// 目标设备已全部在其中的分组置为不可用.
        /// targets 为空时隐藏菜单.
        /// </summary>
        private void BuildMoveToMenu(List<ServerInfo> targets)
        {
            // Rebuilt each time the menu opens, so the group list and enabled states follow the
            // current data.
            miMoveTo.Items.Clear();
            miMoveTo.Visibility = targets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (targets.Count == 0) return;

            // Without a vm the group list is empty, so the submenu is visible but has no entries.
            var groups = (DataContext as vmMain)?.obsServerGroup ?? Enumerable.Empty<ServerGroup>();
            foreach (var group in groups)
            {
                // The default group is never offered as a move target, which matches
                // MoveServerIntoGroup ignoring it.
                if (group.GroupName == "所有电脑") continue;

                // 目标(单选或多选)全部都已经在这个组里时禁用(避免假装能操作)
                bool allInGroup = targets.Count > 0
                    && targets.All(t => group.Devices.Any(d => d.Ip == t.Ip));

                // Membership is matched by IP. Example: with targets A and B, a group holding only
                // A stays enabled, while a group holding both is disabled.
                var sub = new MenuItem { Header = group.GroupName, IsEnabled = !allInGroup };
                // The closure captures this group and the targets list, so the click moves exactly
                // the devices that were targeted when the menu was built.
                sub.Click += (snd, args) => MoveServersIntoGroup(group, targets);
                miMoveTo.Items.Add(sub);
            }
        }
        #endregion

        #region 多选状态管理

        // 多选状态的附加属性, 由 TreeViewItem 样式用于显示多选高亮.
        public static bool GetIsMultiSel(DependencyObject obj)
            => (bool)obj.GetValue(IsMultiSelProperty);
        /// <summary>
        /// Sets the attached flag that the TreeViewItem style reads to draw the multi-selection
        /// highlight.
        /// </summary>
        public static void SetIsMultiSel(DependencyObject obj, bool value)
            => obj.SetValue(IsMultiSelProperty, value);

        /// <summary>标记 TreeViewItem 是否处于多选集合中.</summary>
        public static readonly DependencyProperty IsMultiSelProperty =
            DependencyProperty.RegisterAttached("IsMultiSel", typeof(bool), typeof(MainView), new PropertyMetadata(false));

        /// <summary>
        /// Adding an existing server replaces its stored container with the given one.
        /// </summary>
        private void SelectServer(ServerInfo s, TreeViewItem tvi)
        {
            _multiSelContainers[s] = tvi;
            SetIsMultiSel(tvi, true);
        }

        private void DeselectServer(ServerInfo s)
        {
            // The highlight is cleared only if a container was stored, and removing a missing key
            // does nothing.
            if (_multiSelContainers.TryGetValue(s, out var tvi))
                SetIsMultiSel(tvi, false);
            _multiSelContainers.Remove(s);
        }

        private void ClearMultiSel()
        {
            // Clears the highlight on every stored container before emptying the map, so no item
            // stays highlighted.
            foreach (var kv in _multiSelContainers)
                SetIsMultiSel(kv.Value, false);
            _multiSelContainers.Clear();
        }

        /// <summary>
        /// Lookups use ServerInfo's own equality as the dictionary key.
        /// </summary>
        private bool IsInMultiSel(ServerInfo s) => _multiSelContainers.ContainsKey(s);
        #endregion

        /// <summary>当前多选集合.</summary>
        public IReadOnlyCollection<ServerInfo> MultiSelectedServers => _multiSelContainers.Keys;
        /// <summary>判定设备是否在多选集合中</summary>
        public bool IsMultiSelected(ServerInfo s) => IsInMultiSel(s);
        /// <summary>清空多选集合。</summary>
        public void ClearMultiSelection() => ClearMultiSel();

        /// <summary>
        /// 批量移动到一个组, 单选时也走同一路径, 完成后保存分组.<br/>
        /// 目标组里已有同 IP 的设备会被替换.
        /// </summary>
        private void MoveServersIntoGroup(ServerGroup target, IEnumerable<ServerInfo> servers)
        {
            // Both arguments are required; either being null makes this a no-op with no save.
            if (target == null || servers == null) return;

            // Null entries are skipped, and the groups are saved once after all servers have
            // moved.
            foreach (ServerInfo server in servers.Where(s => s != null))
            {
                MoveServerIntoGroup(target, server);
            }

            var vm = DataContext as vmMain;
            if (vm != null)
            {
                GroupHelper.Save(vm.obsServerGroup); // 持久化新的分组关系
            }
        }

        /// <summary>
        /// 将服务器从其所在分组移动到另一个分组.
        /// </summary>
        private void MoveServerIntoGroup(ServerGroup target, ServerInfo server)
        {
            // Moving into "所有电脑" is refused here, which also covers calls that come from drops.
            if (target == null || server == null) return;
            if (target.GroupName == "所有电脑") return;  // "所有电脑"是隐式兜底组, 不参与拖拽/移动

            // A device with the same IP is removed from the target first, and the moved object is
            // appended at the end, so the group never holds two entries for one IP.
            var exist = target.Devices.FirstOrDefault(d => d.Ip == server.Ip);
            if (exist != null)
            {
                // 避免目标中混入一个过期的旧设备信息
                target.Devices.Remove(exist);
                target.RemoveAssignedIp(server.Ip);
            }

            // Devices and the group's assigned IP list are updated together so they stay in step.
            target.Devices.Add(server);
            target.AddAssignedIp(server.Ip);

            // 从来源组（按下或右键设备时记录）移出；"所有电脑"不参与移除，从那里拖出即复制
            var source = (DataContext as vmMain)?.clickedParentGroup;
            // The source is the group recorded at the last mouse-down or right-click on a server,
            // and it applies to every server in a batch. A source of "所有电脑" keeps its device, so
            // moving out of it copies.
            if (source != null && source != target && source.GroupName != "所有电脑" && source.Devices.Remove(server))
                source.RemoveAssignedIp(server.Ip);
        }

        /// <summary>从可视树结构中向上遍历, 找第一个 TreeViewItem(或 null).</summary>
        private static TreeViewItem FindTreeViewItem(DependencyObject source)
        {
            // Returns the source itself when it is already a TreeViewItem.
            while (source != null && !(source is TreeViewItem))
                source = VisualTreeHelper.GetParent(source);
            return source as TreeViewItem;
        }

        /// <summary>返回 item 直接父节点的 ServerGroup, 没有则 null.</summary>
        private static ServerGroup FindParentGroup(TreeViewItem item)
        {
            if (item == null) return null;
            // Starts from the item's parent so the item itself is skipped; the next TreeViewItem
            // up is the enclosing group node. A top-level node, or a parent that is not a group,
            // yields null.
            DependencyObject p = VisualTreeHelper.GetParent(item);
            while (p != null && !(p is TreeViewItem)) p = VisualTreeHelper.GetParent(p);
            return (p as TreeViewItem)?.DataContext as ServerGroup;
        }

        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drag state is reset on every press, before any early return, so a stale seed cannot
            // start a drag later.
            _dragStartPoint = e.GetPosition(null);
            _draggedGroup = null;
            _draggedServer = null;

            var tvi = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (tvi == null) return;

            var vm = DataContext as vmMain;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // Group nodes other than "所有电脑" become drag seeds; they never enter the
            // multi-selection and have no source group.
            if (tvi.DataContext is ServerGroup grp && grp.GroupName != "所有电脑")
            {
                // "默认"组(所有电脑)不参与拖拽起始, 保持固定置顶.
                _draggedGroup = grp;
                if (vm != null) vm.clickedParentGroup = null;
                // 组不参与 Ctrl 多选, 不改动 _multiSelContainers.
            }
            else if (tvi.DataContext is ServerInfo server)
            {
                // Any server node can seed a drag, including one inside "所有电脑", and its parent
                // group becomes the source group for later moves.
                _draggedServer = server;

                // 记录来源组
                if (vm != null) vm.clickedParentGroup = FindParentGroup(tvi);

                // Ctrl toggles membership without marking the event handled, so the normal
                // TreeView selection still happens.
                if (ctrl)
                {
                    // Ctrl: 命中已选则取消, 未选则添加. 不设置 Handled, 让 WPF 继续执行默认逻辑.
                    if (IsInMultiSel(server)) DeselectServer(server);
                    else SelectServer(server, tvi);
                }
                else
                {
                    // 非 Ctrl: 清空已有多选, 按 WPF 原生行为替换为单选.
                    ClearMultiSel();
                }
            }
            else
            {
                // 点到"所有电脑"组或其他节点: 清空多选
                ClearMultiSel();
            }
        }

        private void TreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Only moves with the left button held can start a drag.
            if (e.LeftButton != MouseButtonState.Pressed) return;

            // 拖拽对象: 分组优先, 否则为服务器
            object toDrag = (object)_draggedGroup ?? _draggedServer;
            // Nothing happens unless mouse-down recorded a seed.
            if (toDrag == null) return;

            Point pos = e.GetPosition(null);
            var diff = _dragStartPoint - pos;
            // A drag starts only after the pointer moves beyond the system drag threshold on at
            // least one axis.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // 多选拖拽: 起拖 server 在多选集合里且集合数量 > 1 时, 统一携带 List<ServerInfo>.
            DataObject dataObj;
            // Example: with A, B and C Ctrl-selected, dragging B carries a list of all three. If B
            // alone is selected, or the dragged server is not in the set, only that server is
            // carried.
            if (toDrag is ServerInfo seedServer && IsInMultiSel(seedServer) && _multiSelContainers.Count > 1)
            {
                dataObj = new DataObject(typeof(List<ServerInfo>),
                    new List<ServerInfo>(_multiSelContainers.Keys));
            }
            else
            {
                // The format key is the runtime type, so DragOver and Drop query
                // typeof(ServerGroup) or typeof(ServerInfo).
                dataObj = new DataObject(toDrag.GetType(), toDrag);
            }

            // DoDragDrop blocks until the drop or cancel; the seeds are cleared afterwards so
            // further mouse moves do not start another drag.
            DragDrop.DoDragDrop(treeView, dataObj, DragDropEffects.Move);
            _draggedGroup = null;
            _draggedServer = null;
        }

        private void TreeView_DragOver(object sender, DragEventArgs e)
        {
            bool isGroupDrag = e.Data.GetDataPresent(typeof(ServerGroup));
            bool isServerDrag = e.Data.GetDataPresent(typeof(ServerInfo));
            bool isMultiDrag = e.Data.GetDataPresent(typeof(List<ServerInfo>));

            // Data of any other format is rejected at once.
            if (!isGroupDrag && !isServerDrag && !isMultiDrag)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var targetTvi = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (targetTvi == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // A group node is a valid target unless it is "所有电脑"; this also lets groups be dropped
            // on groups to reorder them.
            if (targetTvi.DataContext is ServerGroup targetGroup)
            {
                // "所有电脑"不能作为拖拽目标
                e.Effects = targetGroup.GroupName != "所有电脑"
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
            }
            else if (isMultiDrag)
            {
                // 多选只能拖到分组上
                e.Effects = DragDropEffects.None;
            }
            else if (targetTvi.DataContext is ServerInfo)
            {
                // 拖到设备上时, 以它所在的组作为最终 Drop 目标
                var parent = FindParentGroup(targetTvi);
                // Dropping on a device targets the device's parent group, which must exist and
                // must not be "所有电脑".
                e.Effects = parent != null && parent.GroupName != "所有电脑" ? DragDropEffects.Move : DragDropEffects.None;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            // Marking the event handled keeps these effects from being overridden by default
            // processing.
            e.Handled = true;
        }

        private void TreeView_Drop(object sender, DragEventArgs e)
        {
            var vm = DataContext as vmMain;
            if (vm == null)
                return;

            var targetTvi = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (targetTvi == null) return;

            // 优先级: 多选 > 单选 > 组拖拽. 同一刻可能同时 present 多个格式, 以最具体的为准.
            var dropMulti = e.Data.GetData(typeof(List<ServerInfo>)) as List<ServerInfo>;
            // A multi-drop on a non-group node falls through, and since the data holds only the
            // list format, the lookups below return null and nothing changes.
            if (dropMulti != null && dropMulti.Count > 0)
            {
                if (targetTvi.DataContext is ServerGroup dropGroup && dropGroup.GroupName != "所有电脑")
                {
                    MoveServersIntoGroup(dropGroup, dropMulti);
                    e.Handled = true;
                    return;
                }
                // 多选拖到非分组节点时不处理
            }

            // A single server dropped on a device reorders or inserts at that device's position;
            // dropped on a group, it is appended through MoveServersIntoGroup.
            var server = e.Data.GetData(typeof(ServerInfo)) as ServerInfo;
            if (server != null)
            {
                if (targetTvi.DataContext is ServerInfo)
                {
                    // 拖到设备上: 以目标设备所属的组作为目标组
                    var targetDevice = targetTvi.DataContext as ServerInfo;
                    var realTargetGrp = FindParentGroup(targetTvi);
                    if (realTargetGrp == null || realTargetGrp.GroupName == "所有电脑") return;

                    // 被拖设备的来源组(按下鼠标时记录), 再查目标设备在目标组里的序号
                    ServerGroup realSourceGrp = vm.clickedParentGroup;
                    // Without a recorded source group the drop is ignored.
                    if (realSourceGrp == null) return;

                    // The position of the target device in its group is the insert point; if the
                    // device is not found, nothing changes.
                    int insertIndex = realTargetGrp.Devices.IndexOf(targetDevice);
                    if (insertIndex < 0) return;

                    if (realSourceGrp == realTargetGrp)
                    {
                        // 同组内部排序
                        int currentIndex = realSourceGrp.Devices.IndexOf(server);
                        if (currentIndex == insertIndex) return;
                        realSourceGrp.Devices.RemoveAt(currentIndex);
                        // Example: devices [A,B,C,D], A (0) dropped on C (2): after removing A the
                        // list is [B,C,D], the index drops to 1, giving [B,A,C,D]. Dropping D (3)
                        // on B (1) gives [A,D,B,C].
                        if (currentIndex < insertIndex) insertIndex--;
                        realSourceGrp.Devices.Insert(insertIndex, server);
                        // The assigned IP order is moved to the same index, keeping it aligned
                        // with Devices.
                        realSourceGrp.ReorderAssignedIp(server.Ip, insertIndex);
                    }
                    else
                    {
                        // 移动到目标组并插到目标设备的位置
                        var existInTarget = realTargetGrp.Devices.FirstOrDefault(d => d.Ip == server.Ip);
                        // Any entry with the same IP is removed from the target first, and the
                        // server is then inserted at the index found for the target device.
                        if (existInTarget != null)
                        {
                            realTargetGrp.Devices.Remove(existInTarget);
                            realTargetGrp.RemoveAssignedIp(server.Ip);
                        }
                        realTargetGrp.Devices.Insert(insertIndex, server);
                        realTargetGrp.InsertAssignedIp(insertIndex, server.Ip);

                        // A source of "所有电脑" keeps the device, so dragging out of it copies
                        // instead of moving.
                        if (realSourceGrp.GroupName != "所有电脑")
                        {
                            realSourceGrp.Devices.Remove(server);
                            realSourceGrp.RemoveAssignedIp(server.Ip);
                        }
                    }
                    GroupHelper.Save(vm.obsServerGroup);
                    e.Handled = true;
                    return;
                }

                if (targetTvi.DataContext is ServerGroup tgroup && tgroup.GroupName != "所有电脑")
                {
                    MoveServersIntoGroup(tgroup, new[] { server });
                    e.Handled = true;
                    return;
                }
            }

            // The group-reorder path runs only when the data carries a ServerGroup.
            var dragged = e.Data.GetData(typeof(ServerGroup)) as ServerGroup;
            if (dragged == null)
                return;

            var target = targetTvi.DataContext as ServerGroup;

            // Groups can only be dropped on other groups, never on "所有电脑", and dropping a group on
            // itself does nothing.
            if (target == null || target.GroupName == "所有电脑")
                return;
            if (dragged == target)
                return;

            var fromIndex = vm.obsServerGroup.IndexOf(dragged);
            var toIndex = vm.obsServerGroup.IndexOf(target);
            // Both groups must be present in the vm's collection.
            if (fromIndex < 0 || toIndex < 0)
                return;

            // 默认组「所有电脑」固定在列表顶部, 其他组只能插到 index >= 1 的区间.
            if (toIndex == 0) toIndex = 1;
            // Example: groups [所有电脑, G1, G2]; dropping G2 (2) on G1 (1) removes it and reinserts
            // at 1, giving [所有电脑, G2, G1].
            if (fromIndex == toIndex) return;

            vm.obsServerGroup.RemoveAt(fromIndex);
            vm.obsServerGroup.Insert(toIndex, dragged);

            // Saved after each reorder so the new group order persists.
            GroupHelper.Save(vm.obsServerGroup);

            e.Handled = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 拦截 Ctrl+V, 若当前已有活动会话则将剪贴板内容投递给被控端
            // 避免 WPF 把它吃掉后 再经 Window_PreviewTextInput 形成重复推送
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                && (Keyboard.Modifiers & ModifierKeys.Alt) == 0
                && !IsLocalTextInputFocused())
            {
                var pasteVm = DataContext as vmMain;
                // When TryHandlePasteByCtrlV returns false, the key continues to the forwarding
                // code below like any other key.
                if (pasteVm != null && pasteVm.TryHandlePasteByCtrlV())
                {
                    e.Handled = true;
                    return;
                }
            }

            if (DataContext is vmMain vm && vm.HasActiveSession)
            {
                InputHelper.BuildKeyDownParams(InputHelper.ResolveKey(e.Key, e.SystemKey),
                    out int vk, out int sc, out int fl);
                // A vk of 0 means the key could not be mapped; the event is left unhandled so
                // local controls still receive it.
                if (vk == 0) return;
                vm.SendKeyDown(vk, sc, fl);
                // Marking the event handled keeps forwarded keys from also acting on local
                // controls.
                e.Handled = true;
            }
        }

        /// <summary>本端焦点是否在文本输入控件上(TextBox 或 PasswordBox).</summary>
        private static bool IsLocalTextInputFocused()
        {
            if (Keyboard.FocusedElement is DependencyObject d)
            {
                // Only TextBoxBase and PasswordBox count as local text input; other focused
                // elements let Ctrl+V paste to the remote side.
                return d is System.Windows.Controls.Primitives.TextBoxBase || d is System.Windows.Controls.PasswordBox;
            }
            return false;
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (DataContext is vmMain vm && vm.HasActiveSession)
            {
                InputHelper.BuildKeyUpParams(InputHelper.ResolveKey(e.Key, e.SystemKey),
                    out int vk, out int sc, out int fl);
                // Same rule as key-down: unmapped keys stay local and mapped ones are forwarded
                // and marked handled.
                if (vk == 0) return;
                vm.SendKeyUp(vk, sc, fl);
                e.Handled = true;
            }
        }

        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (DataContext is vmMain vm && vm.HasActiveSession)
            {
                // With an active session the composed text is sent to the remote side and does not
                // reach local controls.
                vm.SendTextInput(e.Text);
                e.Handled = true;
            }
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点击到树/菜单/按钮等有交互语义的控件上时, 让操作直接生效, 不取消全局选中.
            // 向上遍历 e.OriginalSource 的可视树, 只要命中上述任一类型就整个忽略这次点击.
            if (e.OriginalSource is DependencyObject p)
            {
                for (DependencyObject d = p; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    // The walk includes the clicked element itself and stops at the first
                    // TreeView, MenuItem, ContextMenu or button found on the way up.
                    if (d is TreeView || d is MenuItem || d is ContextMenu || d is System.Windows.Controls.Primitives.ButtonBase)
                        return;
                }
            }

            // 点击其他区域时, 取消 TreeView 中选中的任何项
            var container = treeView?.ItemContainerGenerator.ContainerFromItem(treeView.SelectedItem) as TreeViewItem;
            // ContainerFromItem on the TreeView itself finds only top-level containers, so a
            // selected nested server is located by the recursive search.
            if (container == null && treeView?.SelectedItem != null)
            {
                container = FindTreeViewItemInTree(treeView, treeView.SelectedItem);
            }
            if (container != null)
            {
                // Setting IsSelected to false removes the visual selection.
                container.IsSelected = false;
            }

            // 同时清空 vm 选中态(IsSelected 不会自然把 SelectedItem 置 null)
            if (DataContext is vmMain vm && vm.selectedItem != null)
            {
                // Clearing the vm selection and raising CanExecuteChanged makes buttons bound to
                // these commands refresh their enabled state.
                vm.selectedItem = null;
                vm.cmdConnect?.RaiseCanExecuteChanged();
                vm.cmdConnectGroup?.RaiseCanExecuteChanged();
                vm.cmdEditGroup?.RaiseCanExecuteChanged();
                vm.cmdDelete?.RaiseCanExecuteChanged();
            }
        }

        private static TreeViewItem FindTreeViewItemInTree(ItemsControl parent, object item)
        {
            if (parent == null || item == null) return null;
            foreach (var child in parent.Items)
            {
                // Children whose containers are not generated return null here and are skipped, so
                // their subtrees are not searched.
                var tvi = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (tvi != null)
                {
                    // Matches by reference, then searches depth-first inside each generated child.
                    if (child == item)
                        return tvi;
                    var result = FindTreeViewItemInTree(tvi, item);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }
    }
}
