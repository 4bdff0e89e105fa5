/*
 * Counts pending Windows updates by querying the Windows Update COM API offline in a child copy of
 * the agent, then validates the child's JSON before trusting it. RunToConsole serializes the
 * snapshot built by ReadLocalCache to standard output. ReadIsolatedAsync starts the same
 * executable with a collection argument, reads both output streams within a byte bound and a time
 * limit, and passes standard output to ParseBounded. Any failure, timeout or rejected payload
 * becomes the Unavailable snapshot rather than an exception, except when the caller's own token is
 * cancelled.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriNor.Contracts;
namespace TelriNor.Agent;
public static class WindowsUpdateProbe
{
 /// <summary>
 /// Rejects unknown JSON members and deep nesting, so the child can only return the exact snapshot
 /// shape.
 /// </summary>
 static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=4};
 public const int MaxOutputBytes=4096;public const int MaxUpdates=500;public const string SecurityCategory="0fa1201d-4330-4fa8-8ae9-b877473b6441";
 public static UpdateSnapshot Unavailable()=>new(DateTimeOffset.UtcNow,"unavailable",null,null,null,"local-cache");
 /// <summary>
 /// A recognized severity alone marks an update as security; otherwise it needs the security
 /// category ID among its first 32 category IDs.
 /// </summary>
 public static bool IsSecurity(string severity,IEnumerable<string> categories)=>new[]{"Critical","Important","Moderate","Low"}.Contains(severity,StringComparer.OrdinalIgnoreCase)||categories.Take(32).Any(id=>string.Equals(id,SecurityCategory,StringComparison.OrdinalIgnoreCase));
 public static UpdateSnapshot? ParseBounded(ReadOnlySpan<byte> bytes,DateTimeOffset now)
 {if(bytes.Length>MaxOutputBytes||bytes.Length==0)return null;try{var value=JsonSerializer.Deserialize<UpdateSnapshot>(bytes,Json);
  // Accepts only captures from two minutes before now to one minute after. The two counts must be
  // both present or both absent, and their sum must not exceed MaxUpdates: 300 security plus 250
  // other is rejected, though each is under 500.
  if(value is null||value.State is not ("partial" or "unavailable")||value.CapturedAt<now.AddMinutes(-2)||value.CapturedAt>now.AddMinutes(1)||value.SecurityUpdates.GetValueOrDefault(0)>MaxUpdates||value.OtherUpdates.GetValueOrDefault(0)>MaxUpdates||value.SecurityUpdates.HasValue!=value.OtherUpdates.HasValue||((value.SecurityUpdates+value.OtherUpdates)??0)>MaxUpdates)return null;
  // The snapshot must also pass the shared protocol check when wrapped in a report that carries
  // nothing else.
  if(!TelemetryProtocol.Valid(new TelemetryReport(TelemetryProtocol.Version,null,null,null,value),now))return null;
  // An "unavailable" snapshot must carry no counts and no reboot flag.
  return value.State=="unavailable"&&(value.SecurityUpdates.HasValue||value.OtherUpdates.HasValue||value.RebootRequired.HasValue)?null:value;}catch(JsonException){return null;}}
 public static void RunToConsole(){Console.WriteLine(JsonSerializer.Serialize(ReadLocalCache(),Json));}
 static UpdateSnapshot ReadLocalCache()
 {if(!OperatingSystem.IsWindows())return Unavailable();var captured=DateTimeOffset.UtcNow;var deadline=Stopwatch.StartNew();dynamic? system=null,session=null,searcher=null,result=null,updates=null;bool? reboot=null;int security=0,other=0;
  // A failed reboot read leaves reboot null, and the search still runs.
  try{system=Create("Microsoft.Update.SystemInfo");try{reboot=(bool)system.RebootRequired;}catch(Exception ex)when(ComFailure(ex)){}
   // The searcher is forced offline and then re-read, so the search never runs unless both
   // settings actually took. A search result code other than 2, or more than 15 seconds spent,
   // yields partial or unavailable.
   session=Create("Microsoft.Update.Session");searcher=session.CreateUpdateSearcher();searcher.Online=false;searcher.CanAutomaticallyUpgradeService=false;if((bool)searcher.Online||(bool)searcher.CanAutomaticallyUpgradeService)return reboot.HasValue ? new(captured,"partial",null,null,reboot,"local-cache") : Unavailable();result=searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");if((int)result.ResultCode!=2||deadline.Elapsed>TimeSpan.FromSeconds(15))return reboot.HasValue ? new(captured,"partial",null,null,reboot,"local-cache") : Unavailable();
   // An out-of-range update count keeps the reboot flag but reports no counts.
   updates=result.Updates;int count=(int)updates.Count;if(count<0||count>MaxUpdates){return new(captured,"partial",null,null,reboot,"local-cache");}
   // The deadline is rechecked for each update. Categories are fetched only when the severity
   // alone does not mark the update as security. More than 32 categories abandons counting.
   for(int i=0;i<count;i++){if(deadline.Elapsed>TimeSpan.FromSeconds(15))return new(captured,"partial",null,null,reboot,"local-cache");dynamic? update=null,categories=null;try{update=updates.Item(i);string severity=(string)update.MsrcSeverity;List<string> ids=[];if(!IsSecurity(severity,[])){categories=update.Categories;int categoryCount=(int)categories.Count;if(categoryCount<0||categoryCount>32)return new(captured,"partial",null,null,reboot,"local-cache");for(int j=0;j<categoryCount;j++){dynamic? c=null;try{c=categories.Item(j);ids.Add((string)c.CategoryID);}finally{Release(c);}}}
    // Each update's COM objects are released inside the loop, not only at the end.
    if(IsSecurity(severity,ids))security++;else other++;}finally{Release(categories);Release(update);}}
   return new(captured,"partial",security,other,reboot,"local-cache");
  }
  catch(Exception ex)when(ComFailure(ex))
  {
  return reboot.HasValue ? new(captured,"partial",null,null,reboot,"local-cache") : Unavailable();
  }
  finally{Release(updates);Release(result);Release(searcher);Release(session);Release(system);}
 }
 static object Create(string progId)=>Activator.CreateInstance(Type.GetTypeFromProgID(progId,true)!)!;
 /// <summary>
 /// Failures outside this list are not caught here and propagate to the caller.
 /// </summary>
 static bool ComFailure(Exception ex)=>ex is COMException or InvalidCastException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;
 /// <summary>
 /// Releases every runtime reference to the COM object at once. A wrapper that is already invalid
 /// is ignored.
 /// </summary>
 static void Release(object? value){if(value is not null&&Marshal.IsComObject(value)){try{Marshal.FinalReleaseComObject(value);}catch(InvalidComObjectException){}}}
 /// <summary>Run the native probe in a separate, time-limited process of the agent executable.</summary>
 public static async Task<UpdateSnapshot> ReadIsolatedAsync(string selfExecutable,CancellationToken ct)
 {
  // Only a fully qualified, existing path whose file name is TelriNor.Agent.exe is started.
  if(!OperatingSystem.IsWindows()||string.IsNullOrWhiteSpace(selfExecutable)||!Path.IsPathFullyQualified(selfExecutable)||!string.Equals(Path.GetFileName(selfExecutable),"TelriNor.Agent.exe",StringComparison.OrdinalIgnoreCase)||!File.Exists(selfExecutable))return Unavailable();
  // The linked source caps the child at 20 seconds while still honoring the caller's token.
  using var child=new Process();child.StartInfo=new(selfExecutable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(selfExecutable)!};child.StartInfo.ArgumentList.Add("--collect-update-status");using var limit=CancellationTokenSource.CreateLinkedTokenSource(ct);limit.CancelAfter(TimeSpan.FromSeconds(20));
  bool started=false;
  try{try{
  // Lowering priority is best effort and its failures are ignored.
  started=child.Start();if(!started)return Unavailable();try{child.PriorityClass=ProcessPriorityClass.Idle;}catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException){}
   // Both pipes are drained at the same time, so neither can fill up and stall the child.
   var stdout=ReadBoundedAsync(child.StandardOutput.BaseStream,limit.Token);var stderr=ReadBoundedAsync(child.StandardError.BaseStream,limit.Token);await Task.WhenAll(stdout,stderr,child.WaitForExitAsync(limit.Token));
   // Any output on standard error or a nonzero exit code discards the result.
   if(child.ExitCode!=0||stderr.Result.Length!=0)return Unavailable();return ParseBounded(stdout.Result,DateTimeOffset.UtcNow)??Unavailable();
  }catch(OperationCanceledException)when(!ct.IsCancellationRequested){return Unavailable();}
  catch(Exception ex)when(ex is IOException or InvalidDataException or System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException){return Unavailable();}
  }finally{if(started){try{if(!child.HasExited){child.Kill(false);await child.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));}}catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException or TimeoutException){}}}
 }
 /// <summary>
 /// The buffer is one byte longer than the limit, so exactly 4096 bytes followed by end of stream
 /// is returned, while a 4097th byte throws.
 /// </summary>
 static async Task<byte[]> ReadBoundedAsync(Stream stream,CancellationToken ct)
 {var buffer=new byte[MaxOutputBytes+1];int used=0;while(used<buffer.Length){int n=await stream.ReadAsync(buffer.AsMemory(used),ct);if(n==0)return buffer[..used];used+=n;if(used>MaxOutputBytes)throw new InvalidDataException("Update probe response exceeds its bound.");}throw new InvalidDataException("Update probe response exceeds its bound.");}
}
