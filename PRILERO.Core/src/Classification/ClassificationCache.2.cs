/*
 * Keeps one classified read model for the current catalog and its rules or policy, builds it off
 * the caller thread, and accepts a result only if the inputs did not change while it ran. Callers
 * start a session with BeginSession, supply inputs through SetInputs, SetPolicyInputs or
 * TrySetSources, and then call Tick repeatedly. Each input change bumps the revision and returns
 * the state to Pending. Tick collects a finished worker and starts the next build. State, Current
 * and Diagnostic are written by these methods without any locks.
 */
using System.Diagnostics;
namespace PRILERO.Core.Classification{
using System;using System.Threading;using System.Threading.Tasks;using PRILERO.Core.Catalog;using PRILERO.Core.Policy;
/// <summary>Bounded, disposable, revision-checked read-model cache. Never automates.</summary>
public sealed class ClassificationCache:IDisposable{
 /// <summary>
 /// Used as a replacement for the pipeline on the rules path only. StartBuild calls it directly
 /// rather than through schedule, and skips it whenever a policy is set.
 /// </summary>
 private readonly Func<CatalogSnapshot,ClassificationRuleSet,ClassificationSourceSnapshot,CancellationToken,Task<ClassifiedCatalog>>build;
 /// <summary>
 /// Runs a build closure with the worker's token. The default is Task.Run.
 /// </summary>
 private readonly Func<Func<ClassifiedCatalog>,CancellationToken,Task<ClassifiedCatalog>>schedule;
 /// <summary>
 /// Returns a reading in milliseconds. Only differences between readings are used, so its origin
 /// does not matter.
 /// </summary>
 private readonly Func<double>clock;
 private CatalogSnapshot catalog;
 private ClassificationRuleSet rules;
 private CategoryPolicy policy;
 private ClassificationSourceSnapshot sources;
 /// <summary>
 /// Set and cleared together with cancellation. Tick creates both before StartBuild and disposes
 /// the source when it collects the worker.
 /// </summary>
 private Task<ClassifiedCatalog>worker;
 private CancellationTokenSource cancellation;
 /// <summary>
 /// revision counts input changes. workerRevision is the revision the running worker was started
 /// for, which lets a result built from older inputs be recognized and dropped.
 /// </summary>
 private long revision,workerRevision;
 private bool active,disposed;
 /// <summary>
 /// Clock reading when the current worker started. Deadline checks subtract it from clock().
 /// </summary>
 private double started;
 private readonly double deadlineMilliseconds;
 public ClassificationState State{get;private set;}
 public ClassifiedCatalog Current{get;private set;}
 public long Revision=>revision;
 public string Diagnostic{get;private set;}="No active classification session.";

 /// <summary>Creates one disposable read-model cache.</summary>
 public ClassificationCache(Func<CatalogSnapshot,ClassificationRuleSet,ClassificationSourceSnapshot,CancellationToken,Task<ClassifiedCatalog>> build=null,Func<double> milliseconds=null,double deadlineMilliseconds=30000,Func<Func<ClassifiedCatalog>,CancellationToken,Task<ClassifiedCatalog>> schedule=null){
  // Only a finite deadline in (0, 300000] ms is accepted. NaN, infinity, zero, negative or larger
  // values throw.
  if(double.IsNaN(deadlineMilliseconds)||double.IsInfinity(deadlineMilliseconds)||deadlineMilliseconds<=0||deadlineMilliseconds>300000)throw new ArgumentOutOfRangeException(nameof(deadlineMilliseconds));
  this.deadlineMilliseconds=deadlineMilliseconds;
  this.build=build;
  this.schedule=schedule??((Func<ClassifiedCatalog>work,CancellationToken token)=>Task.Run(work,token));
  // Stopwatch ticks multiplied by 1000/Frequency give milliseconds.
  clock=milliseconds??(()=>Stopwatch.GetTimestamp()*(1000.0/Stopwatch.Frequency));
 }

 /// <summary>Starts or stops an observing session.</summary>
 public void BeginSession(bool isActive) {
   // Every call, even with an unchanged flag, drops all inputs and invalidates. A new session
   // therefore starts in Pending with nothing to build until inputs arrive.
   if (disposed) throw new ObjectDisposedException(nameof(ClassificationCache)); active = isActive; catalog = null; rules = null; policy = null; sources = null; Invalidate(); }

 /// <summary>Supplies snapshot inputs to the taxonomy path.</summary>
 public void SetInputs(CatalogSnapshot nextCatalog,ClassificationRuleSet nextRules,ClassificationSourceSnapshot nextSources=null)=>SetInputsCore(nextCatalog,nextRules,null,nextSources);

 /// <summary>Supplies snapshot inputs to the checked policy path.</summary>
 public void SetPolicyInputs(CatalogSnapshot nextCatalog,CategoryPolicy nextPolicy,ClassificationSourceSnapshot nextSources=null)=>SetInputsCore(nextCatalog,null,nextPolicy,nextSources);

 private void SetInputsCore(CatalogSnapshot nextCatalog,ClassificationRuleSet nextRules,CategoryPolicy nextPolicy,ClassificationSourceSnapshot nextSources){
  if(disposed)throw new ObjectDisposedException(nameof(ClassificationCache));
  // A missing catalog, or neither rules nor policy, is treated as no inputs at all. Sources are
  // cleared too, which keeps the next line from dereferencing a null catalog.
  if(nextCatalog==null||(nextRules==null&&nextPolicy==null)){nextCatalog=null;nextRules=null;nextPolicy=null;nextSources=null;}
  if(nextSources!=null&&nextSources.CatalogFingerprint!=nextCatalog.Fingerprint)throw new ArgumentException("Source receipt does not match catalog.");
  // When every fingerprint is unchanged, the method returns early without bumping the revision.
  // Re-supplying identical snapshots therefore keeps a Ready result or a running build.
  if(catalog?.Fingerprint==nextCatalog?.Fingerprint&&rules?.Fingerprint==nextRules?.Fingerprint&&policy?.Fingerprint==nextPolicy?.Fingerprint&&sources?.Fingerprint==nextSources?.Fingerprint)return;
  catalog=nextCatalog;rules=nextRules;policy=nextPolicy;sources=nextSources;Invalidate();
 }

 /// <summary>Adds a delayed source receipt only to the currently accepted catalog/rules.</summary>
 public bool TrySetSources(long expectedRevision,ClassificationSourceSnapshot next){
  // The caller passes the Revision it saw. A change since then, an inactive or disposed cache,
  // missing inputs, or a receipt for another catalog returns false and leaves state untouched.
  if(disposed||!active||expectedRevision!=revision||catalog==null||(rules==null&&policy==null)||next==null||next.CatalogFingerprint!=catalog.Fingerprint)return false;
  // Reuses the accepted catalog and rules or policy. If the receipt fingerprint equals the stored
  // one nothing changes, but true is still returned.
  SetInputsCore(catalog,rules,policy,next);return true;
 }

 /// <summary>Invalidates any result accepted for an older observed catalog/rule input.</summary>
 public void Invalidate(){
  // Cancelling asks a running worker to stop, but the worker stays set. Tick later collects it and
  // discards its result because workerRevision no longer matches.
  revision++;Current=null;cancellation?.Cancel();State=active?ClassificationState.Pending:ClassificationState.Inactive;
  Diagnostic=active?"Classification inputs pending.":"No active classification session.";
 }

 /// <summary>Advances ownership without I/O, sleeping or long work on the caller thread.</summary>
 public void Tick(){
  if(disposed)return;
  if(worker!=null){
   // An unfinished worker blocks any new build. Past the deadline it is failed once, which moves
   // the state out of Building, and Tick keeps returning until the task ends. Example: started
   // 1000, deadline 30000, clock 31000 gives 30000, which fails.
   if(!worker.IsCompleted){if(State==ClassificationState.Building&&clock()-started>=deadlineMilliseconds)Fail("Classification deadline exceeded.");return;}
   // GetResult rethrows the exception of a faulted or cancelled task into the catch below.
   try{var next=worker.GetAwaiter().GetResult();
    // A result is taken only for the current revision while the state is still Building. Any other
    // result is silently dropped.
    if(active&&State==ClassificationState.Building&&workerRevision==revision){
      // The deadline is checked again because a task can finish between ticks after the time has
      // run out.
      if(clock()-started>=deadlineMilliseconds)Fail("Classification deadline exceeded.");
      else{Current=next??throw new InvalidOperationException("Empty classification worker result.");State=ClassificationState.Ready;Diagnostic="Read-only classification ready; automation authority remains pending.";}}
   }catch(Exception ex){if(State==ClassificationState.Building&&workerRevision==revision)Fail(ex.GetType().Name+": "+ex.Message);}
   finally{worker=null;cancellation.Dispose();cancellation=null;}
  }
  // After collecting a worker, the same Tick may start the next build if inputs changed meanwhile.
  if(!active||State!=ClassificationState.Pending||catalog==null||(rules==null&&policy==null))return;
  // The revision and start time are recorded before StartBuild so the result can later be matched
  // to these inputs.
  cancellation=new CancellationTokenSource();workerRevision=revision;started=clock();State=ClassificationState.Building;
  try{
   worker=StartBuild(catalog,rules,policy,sources,cancellation.Token);
   // A null task is turned into a failure so the state cannot stay in Building with no worker.
   if(worker==null)throw new InvalidOperationException("Classification worker not created.");
  }catch(Exception ex){Fail(ex.GetType().Name+": "+ex.Message);cancellation.Dispose();cancellation=null;}
 }

 /// <summary>
 /// Inputs arrive as arguments, so later field changes cannot alter a running build. With a policy,
 /// the policy is converted by ClassificationRuleSet.FromSchema1 and run through the pipeline after
 /// a cancellation check.
 /// </summary>
 private Task<ClassifiedCatalog> StartBuild(CatalogSnapshot capturedCatalog,ClassificationRuleSet capturedRules,CategoryPolicy capturedPolicy,ClassificationSourceSnapshot capturedSources,CancellationToken token)=>
  capturedPolicy==null?(build==null?schedule(()=>ClassificationPipeline.Build(capturedCatalog,capturedRules,capturedSources,token,5000000),token):build(capturedCatalog,capturedRules,capturedSources,token)):schedule(()=>{token.ThrowIfCancellationRequested();return ClassificationPipeline.Build(capturedCatalog,ClassificationRuleSet.FromSchema1(capturedPolicy,null),capturedSources,token,5000000);},token);

 /// <summary>
 /// Cancelling here stops a worker that overran. Current is cleared so no stale result stays
 /// visible.
 /// </summary>
 private void Fail(string message){cancellation?.Cancel();Current=null;State=ClassificationState.Failed;Diagnostic=message;}
 /// <summary>Disables the cache and cancels a known owned worker. A stuck external task cannot be killed.</summary>
 public void Dispose(){
  // BeginSession runs before disposed is set, because it throws once disposed is true. It also
  // cancels any running worker.
  if(disposed)return;BeginSession(false);disposed=true;
  // The token source is disposed only after the worker finishes, so the worker never uses a
  // disposed source. Reading task.Exception marks any fault as observed.
  if(worker!=null){var owned=cancellation;_=worker.ContinueWith(task=>{_=task.Exception;owned.Dispose();},TaskScheduler.Default);worker=null;cancellation=null;}
 }
}
}
