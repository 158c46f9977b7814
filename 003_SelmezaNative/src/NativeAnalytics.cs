/*
 * Queues gameplay analytics events for a consenting, adult-eligible player and sends them one at a
 * time over HTTP from the Godot frame loop. The anonymous player id, the match counter, the
 * current match record and the pending queue all live in one JSON object, which Persist writes to
 * disk after changes. Initialize must run first so the token, host, platform, version and consent
 * are set. Start opens a match record, and Accepted, Rewound, Opened and ChargeAdded add events to
 * it until End closes it. _Process sends the head of the queue, backs off exponentially after
 * failures, and removes an entry only after a 2xx reply.
 */
using Godot;
using Selmeza.Core;
using Selmeza.Contracts;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Selmeza.Native;

public partial class NativeAnalytics:Node,IGameAnalytics{
 private JsonObject _store=new();
 public Func<bool> AdultEligible{get;set;}=()=>false;
 private string _token="",_host="",_platform="",_version="0.1.0";
 private readonly string _session=Guid.NewGuid().ToString();
 private string StorePath=>Path.Combine(NativeStorage.DataRoot,"analytics.v1.json");
 /// <summary>
 /// _delay is the number of seconds before the next send may start, and _sending stops a second
 /// request from starting while one is in flight.
 /// </summary>
 private bool _consent,_sending;private HttpRequest _request;private double _delay=5;private int _failures;
 /// <summary>
 /// Context is null unless consent and eligibility both hold, and Capture then drops the event. The
 /// player id comes from _store["player"], which SetConsent fills when consent is granted.
 /// </summary>
 public AnalyticsContext Context=>_consent&&AdultEligible()?new(){AgeBand="adult",
  AnonymousPlayerId=_store["player"].GetValue<string>(),SessionId=_session,
  Platform=_platform,AppVersion=_version,Environment=OS.IsDebugBuild()?"development":"production",
  AccountAnalyticsId=_account}:null;
 private string _account;
 /// <summary>
 /// On first access the getter stores an empty array, so callers never get null.
 /// </summary>
 private JsonArray Queue=>_store["queue"] as JsonArray??(_store["queue"]=new JsonArray()).AsArray();
 private JsonObject Match=>_store["match"] as JsonObject;
 /// <summary>
 /// An id that does not parse as a GUID is stored as null.
 /// </summary>
 public void SetAccount(string analyticsId){_account=Guid.TryParse(analyticsId,out _)?analyticsId:null;}
 public void Initialize(bool consent,bool steam){
  _platform=OS.GetName()switch{"Android"=>"android","iOS"=>"ios","Windows"=>steam?"steam":"windows","Linux"=>steam?"steam":"linux","macOS"=>steam?"steam":"macos",_=>"unknown"};
  // Environment variables take precedence over the bundled local JSON file. Any exception while
  // reading them resets the store.
  try{var local=Godot.FileAccess.FileExists("res://analytics.local.json")?System.Text.Json.Nodes.JsonNode.Parse(Godot.FileAccess.GetFileAsString("res://analytics.local.json")):null;
   _token=System.Environment.GetEnvironmentVariable("POSTHOG_PROJECT_TOKEN")??local?["project_token"]?.GetValue<string>()??"";
   _host=System.Environment.GetEnvironmentVariable("POSTHOG_HOST")??local?["host"]?.GetValue<string>()??"";
   _version=System.Environment.GetEnvironmentVariable("SELMEZA_APP_VERSION")??ProjectSettings.GetSetting("application/config/version",(Godot.Variant)"0.1.0").AsString();if(string.IsNullOrWhiteSpace(_version))_version="0.1.0";
   // The saved store is loaded only when consent is given at startup.
   if(consent&&File.Exists(StorePath))_store=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(StorePath))?.AsObject()??new();
  }catch{_store=new();}
  SetConsent(consent);
 }
 /// <summary>
 /// Consent is ANDed with eligibility. Revoking it cancels any in-flight request and empties the
 /// store, and Persist then writes that empty store over the file.
 /// </summary>
 public void SetConsent(bool consent){consent&=AdultEligible();_consent=consent;
  if(!consent){_request?.CancelRequest();_request?.QueueFree();_request=null;_sending=false;_store=new();}
  else if(!Guid.TryParse(_store["player"]?.ToString(),out _))_store["player"]=Guid.NewGuid().ToString();
  Persist();}
 private void Persist(){
  // The data is written to a .pending file and then moved over the real file, so an interrupted
  // write leaves the previous file intact. Errors are swallowed.
  try{Directory.CreateDirectory(NativeStorage.DataRoot);File.WriteAllText(StorePath+".pending",_store.ToJsonString());File.Move(StorePath+".pending",StorePath,true);}catch{}
 }
 public void Capture(string name,JsonObject properties,string matchId=null,string deduplicationKey=null){
  try{
   var context=Context;if(context==null||_token.Length==0||_host.Length==0)return;
   var envelope=AnalyticsEvents.Envelope(context,"godot_client",name,properties,matchId,deduplicationKey,"free");
   if(envelope==null)return;
   // The queue holds at most 128 entries. When it is full, the oldest entry is dropped before the
   // new one is appended, so the 129th event evicts the first.
   if(Queue.Count>=128)Queue.RemoveAt(0);Queue.Add(envelope);Persist();
  }catch{}
 }
 public override void _Process(double delta){
  _delay-=delta;
  if(!_consent||!AdultEligible()||_sending||_delay>0||Queue.Count==0||_token.Length==0)return;
  // The host must be an absolute https URI. Plain http is accepted only for a loopback address in
  // a debug build.
  if(!Uri.TryCreate(_host,UriKind.Absolute,out var uri)||(uri.Scheme!="https"&&(!OS.IsDebugBuild()||!uri.IsLoopback)))return;
  while(Queue.Count>0&&DateTimeOffset.TryParse(Queue[0]?["timestamp"]?.ToString(),out var old)&&old<DateTimeOffset.UtcNow.AddDays(-7))Queue.RemoveAt(0);
  // The loop before this line drops leading entries older than seven days and stops at the first
  // newer or unparsable timestamp. If the queue is now empty, the trim is saved and nothing is
  // sent.
  if(Queue.Count==0){Persist();return;}
  // The head entry is sent as a clone, so the api_key is never written into the stored queue.
  var item=Queue[0].DeepClone().AsObject();item["api_key"]=_token;
  var insertId=item["properties"]["$insert_id"].ToString();_sending=true;
  _request=new(){Timeout=10,MaxRedirects=0,BodySizeLimit=16384};AddChild(_request);var request=_request;
  // Finish looks up the delivered event by $insert_id rather than by position, because Capture may
  // evict the head while the request runs. Success waits 0.2 s before the next send. A failure
  // waits 5·2^min(failures,6) seconds, capped at 300: one failure gives 10 s, three give 40 s, and
  // six or more give 300 s.
  void Finish(bool delivered){
   if(delivered){var sent=Queue.FirstOrDefault(item=>item?["properties"]?["$insert_id"]?.ToString()==insertId);if(sent!=null)Queue.Remove(sent);_failures=0;}
   else _failures++;_delay=delivered?.2:Math.Min(300,5*Math.Pow(2,Math.Min(_failures,6)));_sending=false;_request=null;request.QueueFree();Persist();
  }
  // Delivery counts only when the transport result is Success and the HTTP status is 2xx.
  _request.RequestCompleted+=(result,status,_,_)=>Finish(result==(long)HttpRequest.Result.Success&&status>=200&&status<300);
  // If the request cannot be started at all, Finish runs at once as a failure.
  if(_request.Request(_host.TrimEnd('/')+"/i/v0/e/",new[]{"Content-Type: application/json"},HttpClient.Method.Post,item.ToJsonString())!=Error.Ok)Finish(false);
 }
 /// <summary>
 /// The match fields are copied from the current match and are null when no match is open.
 /// </summary>
 private JsonObject Common()=>new(){
  ["mode"]="single",["difficulty"]=Match?["difficulty"]?.DeepClone(),["map_type"]=Match?["map_type"]?.DeepClone(),
  ["is_tutorial"]=Match?["is_tutorial"]?.DeepClone(),["matches_started"]=Match?["count"]?.DeepClone()
 };
 /// <summary>
 /// Events are skipped while no match record exists. The optional key becomes the deduplication
 /// key.
 /// </summary>
 private void Event(string name,JsonObject properties,string key=null){if(Match!=null)Capture(name,properties,Match["id"].ToString(),key);}
 public void Start(GameSession session,GameOptions options,bool restarted){
  // Any unfinished previous match is first closed as abandoned, with the reason restart or
  // replaced.
  if(!_consent)return;End("abandoned",restarted?"restart":"replaced");
  var count=(_store["count"]?.GetValue<int>()??0)+1;_store["count"]=count;
  // A tutorial is always authored. Otherwise "uncharted" maps count as procedural, "custom" as
  // imported, and any other map as authored.
  _store["match"]=new JsonObject{["id"]=Guid.NewGuid().ToString(),["started"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
   ["difficulty"]=options.Difficulty,
   ["map_type"]=session.State.Tutorial!=null?"authored":options.Map=="uncharted"?"procedural":options.Map=="custom"?"imported":"authored",
   ["is_tutorial"]=session.State.Tutorial!=null,["count"]=count,["turns"]=0,["rewinds"]=0,["ended"]=false};
  var p=Common();p["start_type"]=restarted?"restarted":"new";Event("match_started",p,Match["id"].ToString());Played();Persist();
 }
 /// <summary>
 /// match_played is sent at most once per UTC day for each open match, keyed by the match id and
 /// the date.
 /// </summary>
 private void Played(){var m=Match;if(m==null||m["ended"].GetValue<bool>())return;var day=DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");if(m["played_day"]?.ToString()==day)return;
  m["played_day"]=day;Event("match_played",Common(),m["id"]?.ToString()+":"+day);}
 public void Accepted(GameSession session,int actor,GameAction action){
  if(!_consent||Match==null)return;
  // Only player 0's actions, excluding undo and surrender, count as play. The first such action
  // after a rewind sends timewarp_continued.
  if(actor==0&&action.Type is not("undo" or "surrender")){
   Played();if(action.Type=="endTurn")Match["turns"]=Match["turns"].GetValue<int>()+1;
   if(Match["awaiting_continuation"]?.GetValue<bool>()==true){Event("timewarp_continued",Common());Match["awaiting_continuation"]=false;}
  }
  // Surrender ends the match as abandoned. Otherwise a winner or a completed tutorial ends it as a
  // win when the tutorial completed or player 0 is among the winners, and as a loss in all other
  // cases.
  if(actor==0&&action.Type=="surrender")End("abandoned","surrender");
  else if(session.State.Winner!=null||session.State.Tutorial?.Completed==true)
   End(session.State.Tutorial?.Completed==true||GameEngine.Presentation(session).WinningPlayerIds.Contains(0)?"win":"loss","completed");
  Persist();
 }
 /// <summary>
 /// End acts once per match until a rewind clears ended. results counts the endings, so a match
 /// that ends again after a rewind gets the sequence 2 and the key id:2.
 /// </summary>
 private void End(string outcome,string reason){var m=Match;if(m==null||m["ended"].GetValue<bool>())return;
  m["ended"]=true;m["results"]=(m["results"]?.GetValue<int>()??0)+1;var p=Common();
  p["outcome"]=outcome;p["end_reason"]=reason;p["turns_played"]=m["turns"].DeepClone();
  p["timewarps_used"]=m["rewinds"].DeepClone();
  // The duration is clamped at zero in case the clock moved backwards.
  p["duration_seconds"]=Math.Max(0,(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-m["started"].GetValue<long>())/1000.0);
  p["result_sequence"]=m["results"].DeepClone();Event("match_ended",p,m["id"]+":"+m["results"]);Persist();
 }
 /// <summary>
 /// Exceptions are swallowed, and without consent or an open match Capture or Event drops the
 /// event.
 /// </summary>
 public void Opened(GameSession session){try{var p=Common();p["current_turn"]=session.State.TurnId;
  p["free_uses_remaining"]=session.Rewind?.LivesLeft??0;
  // land_share is the fraction of tiles owned by player 0. Math.Max(1, …) avoids dividing by zero
  // when there are no tiles.
  var owned=session.State.Tiles.Values.Count(t=>t.Owner==0);p["land_share"]=(double)owned/Math.Max(1,session.State.Tiles.Count);
  p["position_status"]=owned==0?"eliminated":"active";Event("timewarp_opened",p);}catch{}}
 public void Rewound(GameSession before,GameSession after){if(!_consent||Match==null)return;Match["rewinds"]=Match["rewinds"].GetValue<int>()+1;
  // Rewinding to a state with no winner and no completed tutorial reopens the match, which lets
  // End send another match_ended.
  if(after.State.Winner==null&&after.State.Tutorial?.Completed!=true)Match["ended"]=false;
  Match["awaiting_continuation"]=!Match["ended"].GetValue<bool>();
  var p=Common();p["turns_rewound"]=Math.Max(0,before.State.TurnId-after.State.TurnId);
  p["funding"]="free";
  p["current_turn"]=after.State.TurnId;p["free_uses_remaining"]=after.Rewind?.LivesLeft??0;Event("timewarp_used",p);Persist();
 }
 public void ChargeAdded(GameSession session,string funding){
  if(!_consent||Match==null)return;
  var p=Common();p["funding"]=funding;p["current_turn"]=session.State.TurnId;p["free_uses_remaining"]=session.Rewind?.LivesLeft??0;Event("timewarp_charge_added",p);Persist();
 }
}
