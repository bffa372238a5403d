/*
 * Keeps one protected session-state file under a fully qualified root directory. Loads and writes
 * pass one at a time through an in-process semaphore. LoadAsync reads the whole file, unprotects
 * it through the injected protector and decodes it with NativeStateCodec. Writes encode, protect,
 * write a uniquely named temporary file and then move it onto the state file. Every operation
 * starts an observation marked Failed, refines it as steps succeed or fail, and in a finally block
 * publishes it to LatestObservation, the optional callback and, for reads, the local diagnostic.
 * TryEnterOperation is a separate lock based on an exclusive file handle.
 */
using Talnozo.Compatibility;
using System.Collections.Immutable;
using System.Security.Cryptography;namespace Talnozo.Licensing.Native;
public sealed record NativeStoreObservation
{
 public Guid StoreInstance{get;init;}public Guid ControllerInstance{get;init;}public int ProcessId{get;init;}public long Sequence{get;init;}
 public DateTime StartedUtc{get;init;}public DateTime CompletedUtc{get;init;}public DateTime?ArtifactObservedUtc{get;init;}
 public NativeStoreStage Stage{get;init;}public NativeStoreResult Result{get;init;}public bool?FilePresent{get;init;}public long?ProtectedLength{get;init;}public DateTime?LastWriteUtc{get;init;}
 /// <summary>
 /// Reports identifiers, timestamps, sizes and flags but no file contents; the artifact label is
 /// "openedReadHandle" for Read and "flushedTemporaryHandle" for every other stage.
 /// </summary>
 public string SafeText=>$"TALNOZO store: pid={ProcessId}; controller={ControllerInstance:N}; store={StoreInstance:N}; seq={Sequence}; stage={Stage}; result={Result}; artifact={(Stage==NativeStoreStage.Read?"openedReadHandle":"flushedTemporaryHandle")}; started={StartedUtc:O}; completed={CompletedUtc:O}; artifactObserved={ArtifactObservedUtc:O}; exists={FilePresent}; protectedBytes={ProtectedLength}; modified={LastWriteUtc:O}";
 public override string ToString()=>SafeText;
}
/// <summary>
/// Carries a finished observation, and ToString returns only that observation's text instead of the
/// base exception text.
/// </summary>
public sealed class NativeStoreObservationException(NativeStoreObservation observation):Exception
{
 public override string ToString()=>observation.SafeText;
}
public sealed class AtomicProtectedNativeStore:INativeStateStore
{
 /// <summary>
 /// The gate admits one operation at a time for this instance only; storeInstance is fresh per
 /// instance, while controllerInstance comes from the caller.
 /// </summary>
 readonly string root,path;readonly INativeByteProtector protector;readonly SemaphoreSlim gate=new(1);readonly Guid storeInstance=Guid.NewGuid(),controllerInstance;
 /// <summary>
 /// Both snapshots are replaced whole and read through Volatile, so another thread sees either the
 /// old record or the new one in full.
 /// </summary>
 readonly Action<NativeStoreObservation>? observations;long observationSequence;NativeStoreObservation?latestObservation;NativeLocalDiagnostic localDiagnostic;
 public NativeStoreObservation? LatestObservation=>Volatile.Read(ref latestObservation);
 public NativeLocalDiagnostic LocalDiagnostic=>Volatile.Read(ref localDiagnostic);
 public AtomicProtectedNativeStore(string root,INativeByteProtector protector,NativeAccountMode mode=NativeAccountMode.Unknown,Guid controllerInstance=default,Action<NativeStoreObservation>?observations=null)
 {
  // GetFullPath normalises the checked root, and the state file always has the same name inside
  // it.
  if(!RuntimeCompat.IsPathFullyQualified(root))throw new ArgumentException("Absolute isolated auth root required.",nameof(root));this.root=Path.GetFullPath(root);path=Path.Combine(this.root,"native-session.bin");this.protector=protector;
  this.controllerInstance=controllerInstance;this.observations=observations;this.localDiagnostic=new NativeLocalDiagnostic{EffectiveRoot=this.root,Mode=mode};
 }
 /// <summary>
 /// Interlocked.Increment gives each observation of this instance a distinct sequence starting at
 /// 1. Result starts as Failed, so a path that never classifies its outcome reports failure.
 /// </summary>
 NativeStoreObservation BeginObservation(NativeStoreStage stage)=>new()
 {
  StoreInstance=storeInstance,ControllerInstance=controllerInstance,ProcessId=RuntimeCompat.ProcessId,Sequence=Interlocked.Increment(ref observationSequence),
  StartedUtc=DateTime.UtcNow,Stage=stage,Result=NativeStoreResult.Failed
 };
 void FinishObservation(NativeStoreObservation observation,CancellationToken cancellation)
 {
  // Only a still-Failed result becomes Cancelled, and only when the token was cancelled; for
  // example, an IOException after cancellation reports Cancelled, while a classified
  // ProtocolCorrupt stays as it is.
  observation=observation with{CompletedUtc=DateTime.UtcNow,Result=observation.Result==NativeStoreResult.Failed&&cancellation.IsCancellationRequested?NativeStoreResult.Cancelled:observation.Result};
  // ImmutableInterlocked.Update reruns the lambda until its compare-exchange succeeds, so this and
  // TryEnterOperation's update cannot overwrite each other.
  Volatile.Write(ref latestObservation,observation);if(observation.Stage==NativeStoreStage.Read)ImmutableInterlocked.Update(ref localDiagnostic,d=>d with{HistoricalRead=observation});
  // Listener exceptions are swallowed so they cannot change the outcome or replace the exception
  // already propagating.
  try{observations?.Invoke(observation);}catch{}
 }
 public IDisposable?TryEnterOperation()
 {
  // The caller owns the returned stream and disposes it to release the lock. While it is open,
  // FileShare.None makes any other open of the lock file throw IOException, which yields null and
  // an OperationBusy diagnostic. Other exception types propagate.
  Directory.CreateDirectory(root);try{return new FileStream(Path.Combine(root,"native-operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){ImmutableInterlocked.Update(ref localDiagnostic,d=>d with{Check=NativeLocalCheck.OperationBusy,Category=NativeDiagnostic.LocalState});return null;}
 }
 public async Task<NativeStoredState>LoadAsync(CancellationToken cancellation)
 {
  // readClassified is set once the outcome is classified. The outer catch only assigns a result when
  // it is still false.
  var observation=BeginObservation(NativeStoreStage.Read);var readClassified=false;
  try
  {
   // Gate failures are classified outside the inner try, so gate.Release in the inner finally runs
   // only after the gate was acquired.
   try{await gate.WaitAsync(cancellation).ConfigureAwait(false);}
   catch(OperationCanceledException){observation=observation with{Result=NativeStoreResult.Cancelled};readClassified=true;throw;}
   catch{observation=observation with{Result=NativeStoreResult.GateFailure};readClassified=true;throw;}
   try
   {
    // A missing file is not an error; it yields no state (null), as a new profile has none yet.
    if(!File.Exists(path)){readClassified=true;return null;}
    observation=observation with{FilePresent=true};
    byte[]bytes;
    // The buffer is sized from the length at open, and ReadExactlyAsync fails on a shorter file.
    // The extra ReadByte must hit end of file, so a file that grew in between is treated as
    // protocol corruption.
    using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,81920,RuntimeCompat.AsyncFileOptions)){observation=observation with{LastWriteUtc=File.GetLastWriteTimeUtc(path)};bytes=new byte[file.Length];await file.ReadExactlyAsync(bytes,cancellation).ConfigureAwait(false);if(file.ReadByte()!=-1)throw new NativeProtocolException();}
    observation=observation with{ProtectedLength=bytes.LongLength,ArtifactObservedUtc=DateTime.UtcNow};
    // Unprotect failures reach the outer catch with readClassified still false and are classified
    // there as Cancelled, ProtocolCorrupt or Failed.
    var plain=protector.Unprotect(bytes);
    try
    {
     var state=NativeStateCodec.Decode(plain);observation=observation with{Result=NativeStoreResult.Completed};readClassified=true;return state;
    }catch(NativeProtocolException){observation=observation with{Result=NativeStoreResult.ProtocolCorrupt};readClassified=true;throw;}catch{observation=observation with{Result=NativeStoreResult.Failed};readClassified=true;throw;}
    finally{CryptographicOperations.ZeroMemory(plain);}
   }catch(OperationCanceledException){observation=observation with{Result=NativeStoreResult.Cancelled};readClassified=true;throw;}
   catch(NativeStoreObservationException){throw;}
   catch(Exception exception){if(readClassified)throw;observation=observation with{Result=cancellation.IsCancellationRequested?NativeStoreResult.Cancelled:exception is NativeProtocolException?NativeStoreResult.ProtocolCorrupt:NativeStoreResult.Failed};throw;}
   finally{gate.Release();}
  }finally{FinishObservation(observation,cancellation);}
 }
 /// <summary>
 /// Create passes createOnly, so the move at the end fails if a state file already exists; Save
 /// overwrites it.
 /// </summary>
 public Task CreateAsync(NativeStoredState state,CancellationToken cancellation)=>WriteAsync(state,true,cancellation);
 public Task SaveAsync(NativeStoredState state,CancellationToken cancellation)=>WriteAsync(state,false,cancellation);
 async Task WriteAsync(NativeStoredState state,bool createOnly,CancellationToken cancellation)
 {
  // writeClassified plays the same role as readClassified in LoadAsync.
  var stage=createOnly?NativeStoreStage.Create:NativeStoreStage.Save;var observation=BeginObservation(stage);var writeClassified=false;
  try
  {
   try{await gate.WaitAsync(cancellation).ConfigureAwait(false);}
   catch(OperationCanceledException){observation=observation with{Result=NativeStoreResult.Cancelled};writeClassified=true;throw;}
   catch{observation=observation with{Result=NativeStoreResult.GateFailure};writeClassified=true;throw;}
   try
   {
    Directory.CreateDirectory(root);
    // The GUID in the name, together with FileMode.CreateNew, keeps concurrent writers from
    // sharing or reusing a temporary file.
    var plain=NativeStateCodec.Encode(state);var temp=Path.Combine(root,$"native-session.{Guid.NewGuid():N}.bin");
    try
    {
     byte[]protectedData;
     try{protectedData=protector.Protect(plain);}
     catch{observation=observation with{Result=NativeStoreResult.ProtectionFailure};writeClassified=true;throw;}
     try
     {
      using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,RuntimeCompat.AsyncFileOptions))
      {
       // ProtectedLength is set after the write but before the flush. The catch below tests the
       // pre-failure value, so null means TemporaryWriteFailure and non-null means
       // TemporaryFlushFailure.
       await file.WriteAsync(protectedData,cancellation).ConfigureAwait(false);observation=observation with{ProtectedLength=protectedData.LongLength};await file.FlushAsync(cancellation).ConfigureAwait(false);
       observation=observation with{FilePresent=true,ProtectedLength=protectedData.LongLength,ArtifactObservedUtc=DateTime.UtcNow};
      }
     }catch(OperationCanceledException){observation=observation with{Result=NativeStoreResult.Cancelled};writeClassified=true;throw;}
     catch(Exception){observation=observation with{FilePresent=File.Exists(temp),ProtectedLength=File.Exists(temp)?new FileInfo(temp).Length:null,ArtifactObservedUtc=DateTime.UtcNow,Result=observation.ProtectedLength is null?NativeStoreResult.TemporaryWriteFailure:NativeStoreResult.TemporaryFlushFailure};writeClassified=true;throw new NativeStoreObservationException(observation);}
     try
     {
      // The temporary file sits in the state file's directory, so the move renames within one
      // directory rather than copying.
      if(createOnly)File.Move(temp,path);else File.Move(temp,path,true);
      observation=observation with{FilePresent=true,ProtectedLength=protectedData.LongLength,ArtifactObservedUtc=DateTime.UtcNow,LastWriteUtc=File.GetLastWriteTimeUtc(path),Result=NativeStoreResult.Completed};writeClassified=true;
     }catch{observation=observation with{FilePresent=File.Exists(temp)||File.Exists(path),ProtectedLength=File.Exists(temp)?new FileInfo(temp).Length:File.Exists(path)?new FileInfo(path).Length:null,ArtifactObservedUtc=DateTime.UtcNow,Result=NativeStoreResult.ReplaceFailure};writeClassified=true;throw new NativeStoreObservationException(observation);}
    }
    finally
    {
     CryptographicOperations.ZeroMemory(plain);
     // The temporary file remains only when writing or moving failed. Its removal gets its own
     // observation and sequence number, and it is finished with CancellationToken.None so it is
     // never reported as Cancelled.
     if(File.Exists(temp))
     {
      var removal=BeginObservation(NativeStoreStage.TemporaryRemoval);var removalComplete=false;
      try
      {
       File.Delete(temp);removal=removal with{FilePresent=false,Result=NativeStoreResult.Completed};removalComplete=true;
       // After a leftover temporary file is removed while a state file exists, a write whose
       // outcome is not yet classified is reported as CleanupFailure.
       if(File.Exists(path)&&!writeClassified)
       {
        observation=observation with{Result=NativeStoreResult.CleanupFailure};writeClassified=true;
        throw new NativeStoreObservationException(observation);
       }
      }
      catch(NativeStoreObservationException){throw;}
      catch(Exception)
      {
       // This exception is thrown from inside a finally block, so it replaces whatever exception
       // the write was already propagating.
       removal=removal with{FilePresent=File.Exists(temp),ProtectedLength=File.Exists(temp)?new FileInfo(temp).Length:null,Result=NativeStoreResult.CleanupFailure};removalComplete=true;throw new NativeStoreObservationException(removal);
      }finally{if(!removalComplete)removal=removal with{FilePresent=File.Exists(temp),ProtectedLength=File.Exists(temp)?new FileInfo(temp).Length:null,Result=NativeStoreResult.CleanupFailure};FinishObservation(removal,CancellationToken.None);}
     }
    }
   }catch(NativeStoreObservationException){throw;}catch(OperationCanceledException){observation=observation with{Result=NativeStoreResult.Cancelled};writeClassified=true;throw;}catch(Exception){if(writeClassified)throw;observation=observation with{Result=cancellation.IsCancellationRequested?NativeStoreResult.Cancelled:NativeStoreResult.Failed};throw;}
   finally{gate.Release();}
  }finally{FinishObservation(observation,cancellation);}
 }
}
