/*
 * Starts the WPF application with MainWindow, or, given --render-test and an output path, renders
 * that window's content to a PNG file and exits without showing it.
 */
using System; using System.Windows;
sealed class SyrerexApp : Application {
 [STAThread] public static void Main(string[] args){var app=new SyrerexApp();var window=new MainWindow();if(args.Length==2 && args[0]=="--render-test"){
 // The content is detached first because a WPF element can have only one parent; Measure, Arrange
 // and UpdateLayout lay it out at 1160x790 without a visible window.
 var content=(System.Windows.FrameworkElement)window.Content;window.Content=null;var host=new System.Windows.Controls.Grid{Width=1160,Height=790,Background=window.Background};host.Children.Add(content);host.Measure(new System.Windows.Size(1160,790));host.Arrange(new System.Windows.Rect(0,0,1160,790));host.UpdateLayout();
 var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap(1160,790,96,96,System.Windows.Media.PixelFormats.Pbgra32);bmp.Render(host);var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));using(var f=System.IO.File.Create(args[1]))enc.Save(f);app.Shutdown();}
 else app.Run(window);}
}
