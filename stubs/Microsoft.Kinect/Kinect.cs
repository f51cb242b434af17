// Stand-in for the Kinect v2 sensor and its SDK (Microsoft.Kinect), which no registry serves here.
// It holds only the types and members that src/ calls. The sensor plays back the body frames of the
// plain text file named by KINECT_RECORDING (its format is in the README); colour and depth frames
// are fixed patterns computed from each pixel's position.
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq;
namespace Microsoft.Kinect {
public enum JointType { SpineBase, SpineMid, Neck, Head, ShoulderLeft, ElbowLeft, WristLeft, HandLeft, ShoulderRight, ElbowRight, WristRight, HandRight, HipLeft, KneeLeft, AnkleLeft, FootLeft, HipRight, KneeRight, AnkleRight, FootRight, SpineShoulder, HandTipLeft, ThumbLeft, HandTipRight, ThumbRight }
public enum TrackingState { NotTracked, Inferred, Tracked }
public enum HandState { Unknown, NotTracked, Open, Closed, Lasso }
public enum TrackingConfidence { Low, High }
[Flags] public enum FrameEdges { None=0, Right=1, Left=2, Top=4, Bottom=8 }
public enum ColorImageFormat { None, Rgba, Yuv, Bgra, Bayer, Yuy2 }
public struct CameraSpacePoint { public float X, Y, Z; }
public struct Vector4 { public float X, Y, Z, W; }
public struct PointF { public float X, Y; }
public struct Joint { public CameraSpacePoint Position; public TrackingState TrackingState; }
public struct JointOrientation { public Vector4 Orientation; }
/// <summary>
/// One body of a frame. What a recording does not give takes a neutral value: identity joint
/// orientations, unknown hands with low confidence, no clipped edges and no lean.
/// </summary>
public sealed class Body { internal static readonly Body Untracked=new Body(0,null); static readonly IReadOnlyDictionary<JointType,JointOrientation> Identity=Enum.GetValues(typeof(JointType)).Cast<JointType>().ToDictionary(t=>t,t=>new JointOrientation{Orientation=new Vector4{W=1}});
 internal Body(ulong id,Dictionary<JointType,Joint> joints){TrackingId=id;IsTracked=joints!=null;Joints=joints??new Dictionary<JointType,Joint>();}
 public bool IsTracked{get;} public ulong TrackingId{get;} public IReadOnlyDictionary<JointType,Joint> Joints{get;} public IReadOnlyDictionary<JointType,JointOrientation> JointOrientations=>Identity;
 public HandState HandLeftState=>HandState.Unknown; public HandState HandRightState=>HandState.Unknown; public TrackingConfidence HandLeftConfidence=>TrackingConfidence.Low; public TrackingConfidence HandRightConfidence=>TrackingConfidence.Low;
 public FrameEdges ClippedEdges=>FrameEdges.None; public PointF Lean=>new PointF(); public TrackingState LeanTrackingState=>TrackingState.NotTracked;}
public sealed class KinectSensor { readonly Queue<Body[]> frames;
 KinectSensor(IEnumerable<Body[]> recording){frames=new Queue<Body[]>(recording);BodyFrameSource=new BodyFrameSource(this);}
 /// <summary>
 /// Returns a sensor that plays back the file named by KINECT_RECORDING, or null when there is no
 /// such file.
 /// </summary>
 public static KinectSensor GetDefault(){var path=Environment.GetEnvironmentVariable("KINECT_RECORDING");return string.IsNullOrEmpty(path)||!File.Exists(path)?null:new KinectSensor(Parse(File.ReadAllLines(path)));}
 public bool IsAvailable{get;private set;}=true; public BodyFrameSource BodyFrameSource{get;} public ColorFrameSource ColorFrameSource{get;}=new ColorFrameSource(); public DepthFrameSource DepthFrameSource{get;}=new DepthFrameSource();
 public void Open(){} public void Close(){}
 /// <summary>
 /// Takes the next frame of the recording: null once it is played out, and also for an
 /// "unavailable" line, which makes the sensor unavailable until the next frame.
 /// </summary>
 internal Body[] Next(){if(frames.Count==0)return null;var bodies=frames.Dequeue();IsAvailable=bodies!=null;return bodies;}
 // One line a frame: "N*" repeats it, "-" has no tracked body, "unavailable" has no frame at all, and
 // anything else holds bodies separated by "|", each a tracking id and 25 joints "x,y,z,state".
 static IEnumerable<Body[]> Parse(string[] lines){foreach(var raw in lines){var line=raw.Trim();if(line.Length==0||line.StartsWith("#"))continue;int count=1,star=line.IndexOf('*');if(star>=0){count=int.Parse(line.Substring(0,star));line=line.Substring(star+1).Trim();}
  var bodies=line=="unavailable"?null:line=="-"?new Body[0]:line.Split('|').Select(ParseBody).ToArray();for(int i=0;i<count;i++)yield return bodies;}}
 static Body ParseBody(string text){var parts=text.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);if(parts.Length!=26)throw new FormatException("A body needs a tracking id and 25 joints: "+text);
  var joints=new Dictionary<JointType,Joint>();for(int j=0;j<25;j++){var v=parts[j+1].Split(',').Select(s=>float.Parse(s,CultureInfo.InvariantCulture)).ToArray();joints[(JointType)j]=new Joint{Position=new CameraSpacePoint{X=v[0],Y=v[1],Z=v[2]},TrackingState=(TrackingState)(int)v[3]};}
  return new Body(ulong.Parse(parts[0],CultureInfo.InvariantCulture),joints);}}
public sealed class BodyFrameSource { readonly KinectSensor sensor; internal BodyFrameSource(KinectSensor sensor){this.sensor=sensor;} public int BodyCount=>6; public BodyFrameReader OpenReader()=>new BodyFrameReader(sensor);}
public sealed class BodyFrameReader : IDisposable { readonly KinectSensor sensor; internal BodyFrameReader(KinectSensor sensor){this.sensor=sensor;}
 public BodyFrame AcquireLatestFrame(){var bodies=sensor.Next();return bodies==null?null:new BodyFrame(bodies);} public void Dispose(){}}
public sealed class BodyFrame : IDisposable { readonly Body[] bodies; internal BodyFrame(Body[] bodies){this.bodies=bodies;}
 public TimeSpan RelativeTime=>TimeSpan.Zero; public Vector4 FloorClipPlane=>new Vector4();
 /// <summary>
 /// Fills the caller's array: the frame's bodies first, tracked, and untracked ones after them.
 /// </summary>
 public void GetAndRefreshBodyData(IList<Body> data){for(int i=0;i<data.Count;i++)data[i]=i<bodies.Length?bodies[i]:Body.Untracked;} public void Dispose(){}}
public sealed class ColorFrameSource { internal ColorFrameSource(){} public ColorFrameReader OpenReader()=>new ColorFrameReader();}
public sealed class ColorFrameReader : IDisposable { internal ColorFrameReader(){} public ColorFrame AcquireLatestFrame()=>new ColorFrame(); public void Dispose(){}}
/// <summary>
/// A 1920x1080 frame whose pixel at (x, y) is blue x, green y and red x + y, each modulo 256.
/// </summary>
public sealed class ColorFrame : IDisposable { internal ColorFrame(){}
 public void CopyConvertedFrameDataToArray(byte[] data,ColorImageFormat format){if(format!=ColorImageFormat.Bgra)throw new NotSupportedException("The stand-in converts to Bgra only");for(int y=0;y<1080;y++)for(int x=0;x<1920;x++){int o=(y*1920+x)*4;data[o]=(byte)x;data[o+1]=(byte)y;data[o+2]=(byte)(x+y);data[o+3]=255;}} public void Dispose(){}}
public sealed class DepthFrameSource { internal DepthFrameSource(){} public DepthFrameReader OpenReader()=>new DepthFrameReader();}
public sealed class DepthFrameReader : IDisposable { internal DepthFrameReader(){} public DepthFrame AcquireLatestFrame()=>new DepthFrame(); public void Dispose(){}}
/// <summary>
/// A 512x424 frame whose depth is ten times the pixel's column in millimetres, so the columns
/// below 50 and above 450 lie outside the reliable range.
/// </summary>
public sealed class DepthFrame : IDisposable { internal DepthFrame(){} public ushort DepthMinReliableDistance=>500; public ushort DepthMaxReliableDistance=>4500;
 public void CopyFrameDataToArray(ushort[] data){for(int i=0;i<data.Length;i++)data[i]=(ushort)(i%512*10);} public void Dispose(){}}
}
