/*
 * Connects a Kinect v2 sensor to a remote session over a wss WebSocket and streams one selected
 * person's skeleton as JSON. Run reads a pairing file, checks its expiry claim and joins with its
 * join message. It then loops about every 65 ms through optional colour or depth previews, body
 * selection via BodySelector, and either a kinect_frame or a throttled kinect_status message. A
 * background receiver watches for server error or shutdown messages. One cancellation source, also
 * fired by token expiry and the caller's stop token, ends both the loop and the receiver. Static
 * fields let other code supply log, preview and expiry callbacks and toggle reacquisition, reset
 * and preview mode.
 */
using System.Linq;
/// <summary>
/// Locks onto one tracking id. A person is selected only after being the sole tracked body, with
/// the same id, for at least 1000 ms. Selected is not cleared when that person disappears, so
/// without AutoReacquire nothing new is chosen until Reset.
/// </summary>
sealed class BodySelector { public ulong Selected { get; private set; } public bool AutoReacquire { get; set; } ulong candidate; long candidateSince, lastSeen;
 public void Reset(){Selected=candidate=0;candidateSince=lastSeen=0;}
 /// <summary>
 /// The selected id wins whenever present, even among several bodies. Otherwise zero or multiple
 /// bodies, or a lost selection with auto off or last seen under 2000 ms ago, clear the candidate
 /// and return 0.
 /// </summary>
 public ulong Update(ulong[] ids,long now){if(Selected!=0&&ids.Contains(Selected)){lastSeen=now;candidate=0;return Selected;}if(ids.Length!=1||(Selected!=0&&(!AutoReacquire||now-lastSeen<2000))){candidate=0;return 0;}
 // Trace: Selected 0, ids [7] at t=0 makes 7 the candidate; t=500 still returns 0; t=1000 selects
 // 7. A different single id restarts the 1000 ms wait.
 if(candidate!=ids[0]){candidate=ids[0];candidateSince=now;return 0;}if(now-candidateSince<1000)return 0;Selected=candidate;lastSeen=now;candidate=0;return Selected;}}
static partial class Bridge { static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer();
 /// <summary>
 /// Holds the join token once loaded; Safe replaces every occurrence of it with [redacted], and
 /// returns text unchanged while it is empty.
 /// </summary>
 static string PrivateToken="";
 /// <summary>
 /// Hooks default to no-ops so the loop calls them without null checks. ResetRequested is an int so
 /// the loop can read and clear it atomically with Interlocked.Exchange, giving one Reset per
 /// request.
 /// </summary>
 public static System.Action<string> Log=(string _)=>{}; public static System.Action<long> Expiry=(long _)=>{}; public static System.Action<System.Collections.Generic.Dictionary<Microsoft.Kinect.JointType,Microsoft.Kinect.Joint>> Preview=(d)=>{}; public static volatile bool Automatic; public static int ResetRequested;
 /// <summary>
 /// 1 selects the colour preview and 2 the depth preview; any other value skips image previews.
 /// </summary>
 public static volatile int PreviewMode=1; public static System.Action<byte[],int,int> ImagePreview=(b,w,h)=>{};
static string Safe(string text)=>string.IsNullOrEmpty(PrivateToken)?text:text.Replace(PrivateToken,"[redacted]");
/// <summary>
/// Each value is serialized whole and sent as one complete text message.
/// </summary>
static async System.Threading.Tasks.Task Send(System.Net.WebSockets.ClientWebSocket ws,object value,System.Threading.CancellationToken ct){var bytes=System.Text.Encoding.UTF8.GetBytes(Json.Serialize(value));await ws.SendAsync(new System.ArraySegment<byte>(bytes),System.Net.WebSockets.WebSocketMessageType.Text,true,ct);}
static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string,object>> Receive(System.Net.WebSockets.ClientWebSocket ws,System.Threading.CancellationToken ct){
 // Fragments are collected in 4 KB reads until EndOfMessage. A close or binary message, or more
 // than 32768 bytes in total, throws an IOException.
 using(var stream=new System.IO.MemoryStream()){var buffer=new byte[4096];System.Net.WebSockets.WebSocketReceiveResult r;do{r=await ws.ReceiveAsync(new System.ArraySegment<byte>(buffer),ct);
 if(r.MessageType!=System.Net.WebSockets.WebSocketMessageType.Text)throw new System.IO.IOException("Connection ended");stream.Write(buffer,0,r.Count);if(stream.Length>32768)throw new System.IO.IOException("Response too large");}while(!r.EndOfMessage);
 return Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(stream.ToArray()));}}
 /// <summary>
 /// Expects exactly one argument, the pairing file path; otherwise it logs the usage and returns
 /// without throwing.
 /// </summary>
 public static async System.Threading.Tasks.Task Run(string[] args,System.Threading.CancellationToken stop){if(args.Length!=1){Log("Usage: KinectBridge.exe pairing.json");return;}
 var config=Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.IO.File.ReadAllText(args[0]));var uri=new System.Uri((string)config["url"]);if(uri.Scheme!="wss")throw new System.ArgumentException("Secure connection required");
 // The join object is later sent unchanged as the first message, and must carry role sensor and
 // type join.
 var join=(System.Collections.Generic.Dictionary<string,object>)config["join"];PrivateToken=(string)join["token"];if((string)join["role"]!="sensor"||(string)join["type"]!="join")throw new System.ArgumentException("Invalid pairing");
 // Takes the token text before the first dot, maps the base64url alphabet to standard base64 and
 // pads it to a multiple of four, e.g. length 10 becomes 12 with two '='.
 var payload=PrivateToken.Split('.')[0].Replace('-','+').Replace('_','/');payload=payload.PadRight((payload.Length+3)/4*4,'=');
 var claims=Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(payload)));
 // The exp claim is read as Unix seconds; the pairing must expire within the next 10800 seconds,
 // that is, at most three hours.
 var remaining=System.Convert.ToInt64(claims["exp"])-System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();if(remaining<=0||remaining>10800)throw new System.ArgumentException("Expired pairing");
 // cancel fires when the token expires or when the caller's stop token fires, and is shared by
 // every later wait.
 using(var cancel=new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(remaining)))using(stop.Register(()=>cancel.Cancel()))
 using(var ws=new System.Net.WebSockets.ClientWebSocket()){
  Expiry(System.Convert.ToInt64(claims["exp"]));
  // A linked 10 second limit covers the connect, the join send and the reply together; it is
  // disposed after the handshake so later steps use cancel alone.
  using(var timeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){timeout.CancelAfter(10000);Log("Connecting to "+uri.GetLeftPart(System.UriPartial.Authority));await ws.ConnectAsync(uri,timeout.Token);
   Log("TLS/WebSocket connected. Authenticating session...");await Send(ws,join,timeout.Token);var reply=await Receive(ws,timeout.Token);if((string)reply["type"]!="joined")throw new System.InvalidOperationException("Join rejected");}
  Log("");
  Log("[SYREREX] Secure connection established. Session authenticated.");
  Log("[SYREREX] Starting Kinect v2. Keep one person in view.");
  Log("[SYREREX] R = reselect person. A = toggle automatic reacquisition (OFF).");
  Log("[SYREREX] Auto mode is for single-person tests only; it cannot verify identity.");
  Log("[SYREREX] Press Ctrl+C to stop.");
  Log("");
  var sensor=Microsoft.Kinect.KinectSensor.GetDefault();if(sensor==null)throw new System.InvalidOperationException("Kinect not found");sensor.Open();
  // The readers are disposed in reverse order before the finally closes the sensor.
  try{using(var reader=sensor.BodyFrameSource.OpenReader()){using(var colorReader=sensor.ColorFrameSource.OpenReader()){using(var depthReader=sensor.DepthFrameSource.OpenReader()){
   // Preview buffers are reused on every pass. lastImage starts at -200 so the first pass already
   // meets the 200 ms gap.
   var colorBytes=new byte[1920*1080*4];var depthValues=new ushort[512*424];long lastImage=-200;
   // bodies is sized to the SDK's body count and refilled in place on each frame. lastStatus
   // starts at -1000 so a status can go out on the first pass.
   var bodies=new Microsoft.Kinect.Body[sensor.BodyFrameSource.BodyCount];var selector=new BodySelector();var clock=System.Diagnostics.Stopwatch.StartNew();long frameNumber=0,sdkFrames=0,lastSdk=0,lastLog=0,lastStatus=-1000,prevSdk=0,prevSent=0;int bodyCount=0,trackedJoints=0;string state="waiting_for_frames",sentState="";
   // Any end of the receiver, whether a stop message, an exception or cancellation, cancels the
   // shared source in its finally and so stops the send loop as well.
   var receiver=System.Threading.Tasks.Task.Run(async()=>{try{while(!cancel.IsCancellationRequested){var m=await Receive(ws,cancel.Token);if((string)m["type"]=="error"||(string)m["type"]=="server_shutdown"){Log("[SYREREX] Server stopped the stream; check session validity or payload.");break;}}}finally{cancel.Cancel();}});
   try{while(!cancel.IsCancellationRequested){
     // Previews are throttled to one every 200 ms. The colour preview takes every third pixel in
     // each direction, so 1920x1080 becomes 640x360 and covers the whole frame.
     if(clock.ElapsedMilliseconds-lastImage>=200){lastImage=clock.ElapsedMilliseconds;if(PreviewMode==1){using(var cf=colorReader.AcquireLatestFrame()){if(cf!=null){cf.CopyConvertedFrameDataToArray(colorBytes,Microsoft.Kinect.ColorImageFormat.Bgra);var pixels=new byte[640*360*4];for(int y=0;y<360;y++)for(int x=0;x<640;x++){int src=(y*3*1920+x*3)*4,dst=(y*640+x)*4;pixels[dst]=colorBytes[src];pixels[dst+1]=colorBytes[src+1];pixels[dst+2]=colorBytes[src+2];pixels[dst+3]=255;}ImagePreview(pixels,640,360);}}}
       else if(PreviewMode==2){using(var df=depthReader.AcquireLatestFrame()){if(df!=null){df.CopyFrameDataToArray(depthValues);var pixels=new byte[depthValues.Length*4];for(int i=0;i<depthValues.Length;i++){int d=depthValues[i],o=i*4;pixels[o+3]=255;if(d<df.DepthMinReliableDistance||d>df.DepthMaxReliableDistance)continue;double t=System.Math.Max(0,System.Math.Min(1,(d-df.DepthMinReliableDistance)/(double)System.Math.Max(1,df.DepthMaxReliableDistance-df.DepthMinReliableDistance)));pixels[o]=(byte)(255*t);pixels[o+1]=(byte)(220*(1-System.Math.Abs(t*2-1)));pixels[o+2]=(byte)(255*(1-t));}ImagePreview(pixels,512,424);}}}
     }
     // Automatic is copied into the selector on every pass, so toggling it takes effect within one
     // loop iteration.
     selector.AutoReacquire=Automatic;if(System.Threading.Interlocked.Exchange(ref ResetRequested,0)==1)selector.Reset();
     // Stays null unless a selected body is found; a null message leads to the status branch.
     object message=null;
     // Only tracked bodies are offered to the selector. The log fires when the returned id is
     // nonzero and differs from the previous selection, that is, on each new selection.
     using(var frame=reader.AcquireLatestFrame()){if(frame!=null){sdkFrames++;lastSdk=clock.ElapsedMilliseconds;frame.GetAndRefreshBodyData(bodies);var available=bodies.Where(b=>b!=null&&b.IsTracked).ToArray();bodyCount=available.Length;var before=selector.Selected;ulong tracked=selector.Update(available.Select(b=>b.TrackingId).ToArray(),clock.ElapsedMilliseconds);if(tracked!=0&&before!=tracked)Log("[SYREREX] Person selected/reacquired. New tracking segment.");var body=available.FirstOrDefault(b=>b.TrackingId==tracked);
      // Without a selected body the state is chosen in order: no body, several bodies, locked with
      // auto off, then acquiring. Example: one stranger in view after the selected person left,
      // auto off, gives press_R_to_reselect.
      if(body!=null){Preview(body.Joints.ToDictionary(p=>p.Key,p=>p.Value));}if(body==null){Preview(null);trackedJoints=0;state=available.Length==0?"no_body":available.Length>1?"multiple_bodies":(selector.Selected!=0&&!selector.AutoReacquire?"press_R_to_reselect":"acquiring_person");}else{
       // A body counts as tracking when at least 15 of its joints are fully Tracked; fewer gives
       // weak_tracking.
       trackedJoints=body.Joints.Count(p=>p.Value.TrackingState==Microsoft.Kinect.TrackingState.Tracked);state=trackedJoints>=15?"tracking":"weak_tracking";
       var joints=body.Joints.ToDictionary(p=>p.Key.ToString(),p=>(object)new {x=p.Value.Position.X,y=p.Value.Position.Y,z=p.Value.Position.Z,tracking_state=(int)p.Value.TrackingState});
       // frameNumber grows only when a frame message is built, so sent fps counts these messages
       // rather than SDK frames.
       message=new {type="kinect_frame",frame_number=++frameNumber,timestamp_unix_ms=System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),person_id=tracked.ToString(),joints,encoding_version=2,native=new{relative_time_ms=frame.RelativeTime.TotalMilliseconds,joint_orientations=body.JointOrientations.ToDictionary(p=>p.Key.ToString(),p=>(object)new{x=p.Value.Orientation.X,y=p.Value.Orientation.Y,z=p.Value.Orientation.Z,w=p.Value.Orientation.W}),floor_clip_plane=new{x=frame.FloorClipPlane.X,y=frame.FloorClipPlane.Y,z=frame.FloorClipPlane.Z,w=frame.FloorClipPlane.W},hand_left_state=(int)body.HandLeftState,hand_right_state=(int)body.HandRightState,hand_left_confidence=(int)body.HandLeftConfidence,hand_right_confidence=(int)body.HandRightConfidence,clipped_edges=(int)body.ClippedEdges,lean=new{x=body.Lean.X,y=body.Lean.Y,tracking_state=(int)body.LeanTrackingState},tracked_joint_count=trackedJoints,body_count=bodyCount}};}
     }}
     // An unavailable sensor drops any built message. A gap of more than 2000 ms since the last
     // SDK frame reports no_sdk_frames.
     if(!sensor.IsAvailable){Preview(null);state="sensor_unavailable";message=null;}else if(clock.ElapsedMilliseconds-lastSdk>2000){Preview(null);state="no_sdk_frames";}
     // Every send gets its own 5 second limit linked to cancel. Without a message, a status goes
     // out on a state change or at least once per second: no_sdk_frames maps to paused, and every
     // state other than sensor_unavailable maps to no_body.
     if(message!=null){using(var sendTimeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){sendTimeout.CancelAfter(5000);await Send(ws,message,sendTimeout.Token);}}
     else if(state!=sentState||clock.ElapsedMilliseconds-lastStatus>=1000){string status=state=="sensor_unavailable"?"sensor_unavailable":state=="no_sdk_frames"?"paused":"no_body";using(var sendTimeout=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel.Token)){sendTimeout.CancelAfter(5000);await Send(ws,new{type="kinect_status",status=status},sendTimeout.Token);}sentState=state;lastStatus=clock.ElapsedMilliseconds;}
     // Rates are counts over the elapsed window, e.g. 150 SDK frames in 5000 ms logs 30.0.
     if(clock.ElapsedMilliseconds-lastLog>=5000){double seconds=(clock.ElapsedMilliseconds-lastLog)/1000.0;Log("[SYREREX] SDK fps="+((sdkFrames-prevSdk)/seconds).ToString("F1")+" | sent fps="+((frameNumber-prevSent)/seconds).ToString("F1")+" | bodies="+bodyCount+" | tracked joints="+trackedJoints+"/25 | sensor="+sensor.IsAvailable+" | "+state);prevSdk=sdkFrames;prevSent=frameNumber;lastLog=clock.ElapsedMilliseconds;}
     // Cancellation makes this delay throw, which runs the finally that aborts the socket and
     // awaits the receiver, and the exception then leaves Run.
     await System.Threading.Tasks.Task.Delay(65,cancel.Token);
    }
   }finally{cancel.Cancel();ws.Abort();try{await receiver;}catch(System.OperationCanceledException){}catch(System.Net.WebSockets.WebSocketException){}}
  }}}}
  finally{sensor.Close();}
 }}}
