/*
 * Shows a borderless, transparent, always-on-top window that plays looping nine-frame PNG
 * animations for a fixed set of named states, which the user picks from a context menu or which an
 * automatic cycle picks. Main allows one instance per session through a named mutex. A second
 * launch only signals a named auto-reset event and exits, while a background thread in the first
 * instance waits on that event and marshals RestoreAndActivate onto the window's dispatcher.
 * Startup failures are written to a log beside the executable and shown in a message box. The
 * finally block raises the shutdown flag and sets the event so the listener can return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;
namespace AxingDesktopCompanion {
    /// <summary>
    /// One animation state: its lookup key, the menu label, the folder name under the asset root,
    /// and the frame interval in milliseconds.
    /// </summary>
    internal sealed class StateSpec { public string Key; public string Label; public string Folder; public int Interval; public StateSpec(string key,string label,string folder,int interval){Key=key;Label=label;Folder=folder;Interval=interval;} }
    internal sealed class CompanionWindow : Window {
        private readonly Dictionary<string,StateSpec> states=new Dictionary<string,StateSpec>();
        /// <summary>
        /// Keyed by the same keys as states; after LoadFrames each entry holds exactly nine frozen
        /// images.
        /// </summary>
        private readonly Dictionary<string,BitmapImage[]> frames=new Dictionary<string,BitmapImage[]>();
        private readonly Image sprite=new Image();
        private readonly DispatcherTimer frameTimer=new DispatcherTimer();
        private readonly Random random=new Random();
        /// <summary>
        /// activeFrame indexes the current state's frames, idleLoops counts completed idle loops
        /// since the last switch, and moveRight keeps the run direction between runs.
        /// </summary>
        private int activeFrame=0; private int idleLoops=0; private string activeState="idle"; private bool autoPlay=true; private bool moveRight=true;
        public CompanionWindow(){
            // Width and Height must be set before MoveToDefaultPosition, which subtracts them from
            // the work area. WPF only allows AllowsTransparency with WindowStyle.None.
            Title="阿星桌面伙伴"; Width=320; Height=410; WindowStyle=WindowStyle.None; AllowsTransparency=true; Background=Brushes.Transparent; ResizeMode=ResizeMode.NoResize; ShowInTaskbar=false; Topmost=true;
            MoveToDefaultPosition();
            // The 70 px top margin plus the 320 px sprite height is 390, which fits inside the 410
            // px window.
            sprite.Stretch=Stretch.Uniform; RenderOptions.SetBitmapScalingMode(sprite,BitmapScalingMode.HighQuality); sprite.Width=256; sprite.Height=320; sprite.HorizontalAlignment=HorizontalAlignment.Center; sprite.VerticalAlignment=VerticalAlignment.Top; sprite.Margin=new Thickness(0,70,0,0);
            sprite.MouseLeftButtonDown += BeginDrag; Content=sprite;
            // Dictionary.Add throws on a duplicate key, so each key may be registered only once.
            AddState("idle","插兜斜视","01_idle",260); AddState("pointing","伸手指人","02_pointing",250); AddState("knife","飞刀误伤","03_knife",260); AddState("snake","毒蛇咬嘴","04_snake",270);
            AddState("run","风火轮逃跑","05_run",225); AddState("lollipop","棒棒糖停顿","06_lollipop",280); AddState("stick","抡木棍反击","07_stick",250); AddState("awakened","觉醒连击","08_awakened",230); AddState("palm","如来神掌","09_palm",275);
            // Frames must load before SwitchState reads them, and SwitchState sets the interval
            // before the timer starts. A missing or incomplete asset folder throws out of the
            // constructor into Main's catch.
            LoadFrames(); ContextMenu=BuildMenu(); frameTimer.Tick += delegate{AdvanceFrame();}; SwitchState("idle",false); frameTimer.Start();
        }

        public void RestoreAndActivate(){
            if(!IsVisible){Show();}
            if(WindowState==WindowState.Minimized){WindowState=WindowState.Normal;}
            double left=SystemParameters.VirtualScreenLeft; double top=SystemParameters.VirtualScreenTop; double right=left+SystemParameters.VirtualScreenWidth; double bottom=top+SystemParameters.VirtualScreenHeight;
            // Only a window lying wholly outside the virtual screen on some side counts as
            // offscreen; a partly visible window keeps its place.
            bool offscreen=Left+Width<left||Left>right||Top+Height<top||Top>bottom;
            if(offscreen){MoveToDefaultPosition();}
            // When always-on-top is on, turning Topmost off and then on again pushes the window
            // back above other topmost windows.
            Activate(); if(Topmost){Topmost=false; Topmost=true;}
        }
        /// <summary>
        /// Places the window 44 px in from the work area's bottom-right corner, clamped to its
        /// top-left. Example: a 1920x1040 work area at 0,0 gives Left 1920-320-44=1556 and Top
        /// 1040-410-44=586.
        /// </summary>
        private void MoveToDefaultPosition(){Left=Math.Max(SystemParameters.WorkArea.Left,SystemParameters.WorkArea.Right-Width-44);Top=Math.Max(SystemParameters.WorkArea.Top,SystemParameters.WorkArea.Bottom-Height-44);}
        private void AddState(string key,string label,string folder,int interval){states.Add(key,new StateSpec(key,label,folder,interval));}
        private void LoadFrames(){
            string asset=Environment.GetEnvironmentVariable("AXING_ASSET_ROOT"); if(String.IsNullOrWhiteSpace(asset)){asset=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","companion81_cinematic_v15");}
            foreach(StateSpec spec in states.Values){
                // GetFiles gives no ordering guarantee, so the names are sorted ordinally.
                // Numbering must be equal-width, because frame_10 sorts before frame_2. A missing
                // folder makes GetFiles throw.
                string dir=Path.Combine(asset,spec.Folder); string[] files=Directory.GetFiles(dir,"frame_*.png"); Array.Sort(files,StringComparer.OrdinalIgnoreCase);
                if(files.Length!=9)throw new InvalidOperationException("状态素材不完整："+spec.Label);
                BitmapImage[] images=new BitmapImage[files.Length];
                // OnLoad reads the file completely during EndInit, so the file is not kept open.
                // Freeze makes the image immutable.
                for(int i=0;i<files.Length;i++){BitmapImage image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(files[i],UriKind.Absolute);image.EndInit();image.Freeze();images[i]=image;}
                frames.Add(spec.Key,images);
            }
        }
        private ContextMenu BuildMenu(){
            ContextMenu menu=new ContextMenu(); MenuItem switchMenu=new MenuItem(){Header="切换动作"};
            // Each item carries its state key in Tag, and the shared handler reads it back from
            // the sender.
            foreach(string key in new string[]{"idle","pointing","knife","snake","run","lollipop","stick","awakened","palm"}){StateSpec spec=states[key];MenuItem item=new MenuItem(){Header=spec.Label,Tag=spec.Key};item.Click += delegate(object sender,RoutedEventArgs args){SwitchState((string)((MenuItem)sender).Tag,false);};switchMenu.Items.Add(item);}
            menu.Items.Add(switchMenu);
            MenuItem autoItem=new MenuItem(){Header="暂停自动动作",IsCheckable=true};
            // A checkable item flips IsChecked before Click runs, so checked means paused.
            autoItem.Click += delegate(object sender,RoutedEventArgs args){autoPlay=!autoItem.IsChecked;autoItem.Header=autoPlay?"暂停自动动作":"恢复自动动作";};
            menu.Items.Add(autoItem);
            // Starts checked to match the Topmost value set in the constructor.
            MenuItem topItem=new MenuItem(){Header="始终置顶",IsCheckable=true,IsChecked=true};
            topItem.Click += delegate(object sender,RoutedEventArgs args){Topmost=topItem.IsChecked;};
            menu.Items.Add(topItem);
            MenuItem resetPosition=new MenuItem(){Header="重新定位到屏幕右下角"};
            // After the move, the offscreen test in RestoreAndActivate passes, so it only shows
            // and raises the window.
            resetPosition.Click += delegate(object sender,RoutedEventArgs args){MoveToDefaultPosition();RestoreAndActivate();};
            menu.Items.Add(resetPosition);
            menu.Items.Add(new Separator());
            MenuItem quit=new MenuItem(){Header="退出桌面伙伴"};
            quit.Click += delegate(object sender,RoutedEventArgs args){Close();};
            menu.Items.Add(quit);
            return menu;
        }
        /// <summary>
        /// The fromAuto flag is accepted but never read.
        /// </summary>
        private void SwitchState(string key,bool fromAuto){activeState=key;activeFrame=0;idleLoops=0;frameTimer.Interval=TimeSpan.FromMilliseconds(states[key].Interval);sprite.Source=frames[key][0];}
        /// <summary>
        /// Wrapping to frame 0 marks one full loop. With autoplay on, a non-idle state plays once
        /// and then returns to idle. After two idle loops (2 x 9 x 260 ms, about 4.7 s) a random
        /// non-idle state is chosen.
        /// </summary>
        private void AdvanceFrame(){BitmapImage[] current=frames[activeState];activeFrame=(activeFrame+1)%current.Length;sprite.Source=current[activeFrame];if(activeState=="run")MoveAcrossDesktop();if(activeFrame!=0||!autoPlay)return;if(activeState!="idle"){SwitchState("idle",true);return;}idleLoops++;if(idleLoops>=2){string[] choices=new string[]{"pointing","knife","snake","run","lollipop","stick","awakened","palm"};SwitchState(choices[random.Next(choices.Length)],true);}}
        /// <summary>
        /// Moves 12 px per tick, about 53 px/s at run's 225 ms interval, and reverses at either
        /// work-area edge.
        /// </summary>
        private void MoveAcrossDesktop(){double step=12;double maximum=SystemParameters.WorkArea.Right-Width;Left+=moveRight?step:-step;if(Left>=maximum){Left=maximum;moveRight=false;}else if(Left<=SystemParameters.WorkArea.Left){Left=SystemParameters.WorkArea.Left;moveRight=true;}}
        /// <summary>
        /// DragMove is only valid while the left button is held, which is why the button is
        /// checked.
        /// </summary>
        private void BeginDrag(object sender,MouseButtonEventArgs args){if(args.ChangedButton==MouseButton.Left)DragMove();}
    }
    public static class Program {
        /// <summary>
        /// The Local\ prefix scopes both names to the current session.
        /// </summary>
        private const string MutexName = "Local\\AxingDesktopCompanion.Release2026";
        private const string ActivationEventName = "Local\\AxingDesktopCompanion.Release2026.Activate";
        private static Mutex instanceMutex;
        private static EventWaitHandle activationEvent;
        private static volatile bool shuttingDown;
        [STAThread] public static void Main(){
            string logPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launch-error.log");
            try{
                Environment.CurrentDirectory=AppDomain.CurrentDomain.BaseDirectory;
                // Removes the previous run's log, so any log present describes the latest failure.
                if(File.Exists(logPath))File.Delete(logPath);
                bool firstInstance;
                // firstInstance is false when the mutex already exists, and in that case ownership
                // is not granted.
                instanceMutex=new Mutex(true,MutexName,out firstInstance);
                if(!firstInstance){SignalExistingInstance();return;}
                Application app=new Application(); app.ShutdownMode=ShutdownMode.OnMainWindowClose;
                CompanionWindow window=new CompanionWindow();
                // Created after the window, so a launch in the gap finds no event and shows the
                // message box instead. Auto-reset makes each Set release one wait.
                activationEvent=new EventWaitHandle(false,EventResetMode.AutoReset,ActivationEventName);
                Thread activationListener=new Thread(delegate(){
                    while(!shuttingDown){
                        // Blocks until another launch signals, or until the finally block sets the
                        // event during shutdown.
                        activationEvent.WaitOne();
                        if(shuttingDown)return;
                        // The window belongs to the UI thread, so the call is queued on its
                        // dispatcher.
                        window.Dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)window.RestoreAndActivate);
                    }
                });
                // A background thread does not keep the process alive while it is blocked in
                // WaitOne.
                activationListener.IsBackground=true;
                activationListener.Name="AxingActivationListener";
                activationListener.Start();
                app.Run(window);
            }catch(Exception ex){
                // Failures while writing the log are swallowed so the message box still appears.
                try{File.WriteAllText(logPath,ex.ToString());}catch{}
                MessageBox.Show("阿星桌面伙伴启动失败。\n\n"+ex.Message+"\n\n详细信息已写入 launch-error.log。","启动失败",MessageBoxButton.OK,MessageBoxImage.Error);
            }finally{
                shuttingDown=true;
                if(activationEvent!=null){activationEvent.Set();activationEvent.Dispose();}
                // A second instance reaches here without owning the mutex, so ReleaseMutex throws
                // ApplicationException, which is caught.
                if(instanceMutex!=null){try{instanceMutex.ReleaseMutex();}catch(ApplicationException){}instanceMutex.Dispose();}
            }
        }
        private static void SignalExistingInstance(){
            try{
                // OpenExisting throws when the running instance has not yet created its event.
                using(EventWaitHandle existing=EventWaitHandle.OpenExisting(ActivationEventName)){
                    existing.Set();
                }
            }catch(WaitHandleCannotBeOpenedException){
                MessageBox.Show("阿星桌面伙伴已经在运行。请在桌面右下区域寻找角色；如果仍看不到，请先结束旧版本后重试。","阿星桌面伙伴",MessageBoxButton.OK,MessageBoxImage.Information);
            }
        }
    }
}
