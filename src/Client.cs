/*
 * Wraps the speech-to-text service's HTTP endpoints. Two queue calls upload a local file or submit
 * a web address and return a TaskQueued holding the job identifier; GetTasksResultAsync fetches
 * one job's state, and GetAllTasksStatusAsync lists jobs. The WaitForResult overloads build
 * RequestOptions when given only a language, then hand a queue call to _waitForResultAsync. That
 * method runs the call once and polls the job every 10 seconds until it completes or fails, a poll
 * errors, cancellation is seen or the wait limit passes. BaseUri, Timeout and MaxTries are fixed
 * at construction and shared by every request, and MaxTries limits attempts only in the two queue
 * calls.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Devmasters.Net.HttpClient;
using Serilog;

namespace WhisperXApi;

public class Client(Uri baseUri, TimeSpan timeout, int maxTries)
{
    /// <summary>
    /// One static logger shared by every instance, tagged with the Client source context.
    /// </summary>
    private static ILogger _logger = Log.Logger.ForContext<Client>();

    public Uri BaseUri { get; } = baseUri;
    /// <summary>
    /// Per-request timeout passed as customTimeout to every HTTP call; it is separate from
    /// maxWaitTime, which bounds the whole polling loop.
    /// </summary>
    public TimeSpan Timeout { get; } = timeout;
    /// <summary>
    /// Total attempts per queue call; any value of 1 or less means a single attempt with no retry.
    /// </summary>
    public int MaxTries { get; } = maxTries;
    /// <summary>
    /// Defaults to a 240-minute per-request timeout and one attempt, so failures are never retried.
    /// </summary>
    public Client(Uri baseUri) : this(baseUri, TimeSpan.FromMinutes(240), 1){

    }


        /// <summary>
    /// task endpoint it allows transmit file and wait for the complete
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="language"></param>
        /// <param name="maxWaitTime"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    public async Task<TaskResult> TranscribeAudioFileWaitForResultAsync(string filename, string language, TimeSpan? maxWaitTime = null, CancellationToken? stoppingToken=null)
    {

        // Only language is set; every other option keeps its RequestOptions default.
        RequestOptions options = new RequestOptions(){ language = language};
        return await TranscribeAudioFileWaitForResultAsync(filename, options ,maxWaitTime, stoppingToken);
    }

    /// <summary>
    /// task endpoint it allows transmit file and wait for the complete
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="options"></param>
        /// <param name="maxWaitTime"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    public async Task<TaskResult> TranscribeAudioFileWaitForResultAsync(string filename, RequestOptions options, TimeSpan? maxWaitTime = null, CancellationToken? stoppingToken=null)
    {

        // The lambda captures filename and options, which _waitForResultAsync reads back from the
        // delegate's target for its log lines. Upload failures arrive as a TaskQueued with success
        // false, not as exceptions.
        return await _waitForResultAsync(async () => await PutAudioFileToApiQueueAsync(filename, options), maxWaitTime, stoppingToken);
    }

    /// <summary>
    /// task endpoint it allows to send audio from url and wait for the complete result
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="language"></param>
    /// <param name="checkUrl"></param>
        /// <param name="maxWaitTime"></param>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        public async Task<TaskResult> TranscribeAudioFromUrlWaitForResultAsync(Uri uri, string language, bool checkUrl = true, TimeSpan? maxWaitTime = null, CancellationToken? stoppingToken = null)
    {
        // Only language is set; all other options keep their defaults.
        RequestOptions options = new RequestOptions() { language = language };
        return await TranscribeAudioFromUrlWaitForResultAsync(uri, options, checkUrl, maxWaitTime,stoppingToken);
    }

    /// <summary>
    /// task endpoint it allows to send audio from url and wait for the complete result
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="options"></param>
    /// <param name="checkUrl"></param>
        /// <param name="maxWaitTime"></param>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    public async Task<TaskResult> TranscribeAudioFromUrlWaitForResultAsync(Uri uri, RequestOptions options, bool checkUrl = true, TimeSpan? maxWaitTime = null, CancellationToken? stoppingToken = null)
    {

        // With checkUrl true, the queue call first probes the address with a GET and returns a
        // failure without queuing if the probe fails.
        return await _waitForResultAsync(async () => await PutAudioFromUrlToApiQueueAsync(uri, options, checkUrl), maxWaitTime, stoppingToken);
    }

    /// <summary>
    /// Returns success false with a detail when queuing fails, cancellation is seen or time runs
    /// out; otherwise it returns the server's TaskResult from the last poll unchanged.
    /// </summary>
    private async Task<TaskResult> _waitForResultAsync( Func<Task<TaskQueued?> > call, TimeSpan? maxWaitTime = null, CancellationToken? stoppingToken=null )
    {
        // A null token becomes None, which never cancels. A null limit becomes TimeSpan.MaxValue,
        // so the loop condition always holds and only a result, a poll error or cancellation ends
        // the wait.
        stoppingToken = stoppingToken ?? CancellationToken.None;
        maxWaitTime = maxWaitTime ?? TimeSpan.MaxValue;

        TaskResult res = new TaskResult();
        res.success = false;

        
        // The lambda's captured values sit as public fields on its target and are logged as
        // name=value pairs, skipping any field whose name contains _this; options has no ToString
        // override, so it logs as options=WhisperXApi.RequestOptions.
        var target = call.Target;

        StringBuilder sbParams = new StringBuilder();
        if (target != null)
        {
            foreach(var p in target.GetType().GetFields())
            {
                if(!p.Name.Contains("_this"))
                    sbParams.AppendFormat("{0}={1}; ", p.Name, p.GetValue(target));
            }
        }

        
        _logger.Debug($"_waitForResultAsync call invoke starts {call.Method.Name}  with parameters {sbParams}.");
        
        // Invoked exactly once here, because the queue methods do their own retrying.
        var tq = await call.Invoke();
        // The queue methods shown always return an object, but the delegate type still allows
        // null.
        if (tq == null){
            _logger.Information($"_waitForResultAsync call invoke {call.Method.Name}  with parameters {sbParams}. No task on VoiceToText engine created");
            res.detail = "No task created";
            return res;
        }

        // The queue failure text, taken from the server's error detail or from the exception,
        // becomes this result's detail.
        if(!tq.success){
            _logger.Error($"_waitForResultAsync call invoke {call.Method.Name}  with parameters {sbParams}. Task creation on VoiceToText failed with error {tq.message}");
            res.detail = tq.message;
            return res;
        }       
        
        // Timing starts after queuing, so upload time does not count toward maxWaitTime.
        var startWaiting = DateTime.Now;
        bool timeouted = true;
        var rounds = 0;
        do{            
            rounds++;
            // Cancellation is checked only at the top of each round; if it is requested during the
            // delay, Task.Delay throws OperationCanceledException to the caller instead.
            if(stoppingToken.Value.IsCancellationRequested){
                _logger.Information($"_waitForResultAsync call invoke {call.Method.Name}  with parameters {sbParams}. Waiting for the result was unsuccessful. Cancelation token requested");
                res.success = false;
                res.detail = "Cancelation token requested";
                timeouted = false;
                break;
            }

            // A failed poll returns its success-false result at once, so one HTTP error ends the
            // wait with no retry.
            var call_res = await GetTasksResultAsync(tq.identifier);
            if( !call_res.success ){
                _logger.Information($"_waitForResultAsync call invoke {call.Method.Name}  with parameters {sbParams}. Waiting for the result was unsuccessful. Success=false from VoiceToText engine. Reason {call_res.error} {call_res.detail}");
                // vratit  jak je
                return call_res;
            }
            
            // result_ready is also true for failed jobs, so those return here with success true;
            // callers tell the outcomes apart with result_failed.
            if( call_res.result_ready){
                // done
                _logger.Debug($"_waitForResultAsync call invoke {call.Method.Name} with parameters {sbParams}. Done in {(DateTime.Now - startWaiting).TotalSeconds} sec");
                return call_res;
            }
            // try it again
            if(DateTime.Now -  startWaiting > TimeSpan.FromMinutes(30.0) )
                if(rounds % 10 == 0 )
                    _logger.Information($"_waitForResultAsync call invoke {call.Method.Name} with parameters {sbParams}. Still waiting for {(DateTime.Now-startWaiting).TotalMinutes} mins.");


            // Fixed 10-second interval: with a one-minute limit, polls land near 0, 10, 20, 30, 40
            // and 50 seconds, and the check after the sixth delay ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken.Value);
        
        }while( DateTime.Now - startWaiting < maxWaitTime);


        // Only the elapsed limit reaches this branch; the cancellation break clears timeouted and
        // returns its own detail below. Both return success false.
        if(timeouted){
            // připadne jen timout caka na to dlouho a termial na to proste nemuze cekat nekonecnej cas
            _logger.Error($"_waitForResultAsync call invoke {call.Method.Name} with parameters {sbParams}. Waiting timeout after {(DateTime.Now - startWaiting).TotalMinutes} mins.");
            res.detail = "Waiting for result timeouted";
            return res;
        }


        return res;

    }

    /// <summary>
    /// Task for accepts file
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="options"></param>
    /// <param name="throwException"></param>
    /// <returns></returns>
    public async Task<TaskQueued> PutAudioFileToApiQueueAsync(string filename, RequestOptions options, bool throwException = false)
    {
        // Every failure sleeps 1000 × tries ms and retries while tries is below MaxTries, before
        // any status check, so 4xx errors are retried too. With MaxTries 3, the waits are 1 s and
        // then 2 s, and the third failure is reported.
        var tries = 0;
        while(true){
            // The form is rebuilt and the file re-read on every attempt. The read sits outside the
            // try, so a missing or unreadable file throws straight to the caller whatever
            // throwException says.
            var content = new MultipartFormDataContent();
            // Sent as form field "file", with the path exactly as given used as the file name.
            content.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(filename)), "file", filename);

            try
            {
                
                tries++;
                TaskQueued queued = await Simple.PostAsync<TaskQueued>($"{BaseUri}speech-to-text?{options.ToQueryString()}", content, customTimeout: Timeout);
                // success is set here by the client and is not read from the server's reply.
                queued.success = true;
            
                return queued;

            }
            catch (SimpleHttpClientException ex)
            {
                // retry on 
                if(tries < MaxTries){
                    System.Threading.Thread.Sleep( 1000 * tries );
                    continue;
                }
                
                // Reached only after the last attempt: a server error status returns the exception
                // text as the message.
                if(ex.HttpStatusNumber >= 500)
                {
                    // server side internal error
                    if (throwException) throw;
                    return new TaskQueued(){ success = false, message = ex.Message};

                }                
                
                // For 4xx statuses, the response body is parsed as a TaskQueued to recover the
                // server's detail; if the parse fails or detail is null, the exception message is
                // used instead.
                if(ex.HttpStatusNumber >= 400)
                {
                    // usually bad arguments
                    // try deserial
                    TaskQueued? queued = null;
                    try{
                        queued = JsonSerializer.Deserialize<TaskQueued>(ex.TextContent);
                    }
                    catch(Exception e){
                        // ignore
                    }

                    // When throwException is set, the original exception is rethrown and any
                    // parsed detail is discarded.
                    if (throwException) throw;
                    return new TaskQueued(){ success = false, message = queued?.detail ?? ex.Message};
                }

                // Covers statuses below 400.
                if (throwException) throw;
                return new TaskQueued(){ success = false, message = ex.Message};
            }
            catch(Exception ex){
                // retry on 
                if(tries < MaxTries){
                    // Non-HTTP failures, such as timeouts, are retried on the same schedule.
                    System.Threading.Thread.Sleep(1000 * tries);
                    continue;
                }
                
                if (throwException) throw;
                return new TaskQueued(){ success = false, message = ex.Message};
            }
        }

    }

     /// <summary>
     /// Same retry schedule and status mapping as the file upload, except that a server error
     /// status always yields the fixed message "invalid or unreachable url".
     /// </summary>
     public async Task<TaskQueued> PutAudioFromUrlToApiQueueAsync(Uri audio, RequestOptions options, bool checkUrl = true, bool throwException = false)
    {
        // The probe waits only for headers (ResponseHeadersRead), so the audio body is not
        // downloaded. A non-success status throws through EnsureSuccessStatusCode, and probe
        // failures return at once without retry.
        if (checkUrl)
        {
            System.Net.Http.HttpResponseMessage? found = null;
            try
            {

             found = await Simple.SharedClient().GetAsync(audio, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

                found.EnsureSuccessStatusCode();
                found.Dispose();
            }
            catch (HttpRequestException ex)
            {

                if (throwException) throw;
                return new TaskQueued(){success = false, message = ex.Message };
            }
            catch (Exception ex)
            {
                if (throwException) throw;
                return new TaskQueued() { success = false, message = ex.Message };
            }
            finally {
                // Disposes the response on every path, including when EnsureSuccessStatusCode
                // throws.
                if(found != null)
                    found.Dispose();
            }
            
        }

        var tries = 0;

        while(true){

            try
            {
                tries++;
                var content = new MultipartFormDataContent();
                // The address goes out in escaped AbsoluteUri form as form field "url".
                content.Add(new StringContent(audio.AbsoluteUri), "url");

                // BaseUri is interpolated directly, so the same trailing-slash rule applies.
                TaskQueued queued = await Simple.PostAsync<TaskQueued>($"{BaseUri}speech-to-text-url?{options.ToQueryString()}", content, customTimeout: Timeout);
                queued.success = true;
                             
                return queued;

            }
            catch (SimpleHttpClientException ex)
            {
                // retry on 
                if (tries < MaxTries)
                {
                    System.Threading.Thread.Sleep(1000 * tries);
                    continue;
                }

                if (ex.HttpStatusNumber >= 500)
                {
                    // server side internal error
                    if (throwException) throw;
                    return new TaskQueued() { success = false, message = "invalid or unreachable url" };

                }                
                
                // The server's JSON detail is preferred over the exception text when the body
                // parses.
                if(ex.HttpStatusNumber >= 400)
                {
                    // usually bad arguments
                    TaskQueued? queued = null;
                    try{
                        queued = JsonSerializer.Deserialize<TaskQueued>(ex.TextContent);
                    }
                    catch(Exception e){
                        // ignore
                    }

                    if (throwException) throw;
                    return new TaskQueued(){ success = false, message = queued?.detail ?? ex.Message};

                }
                    
                if (throwException) throw;
                return new TaskQueued() { success = false, message = ex.Message };
            }
            catch(Exception ex)
            {
                // retry on 
                if (tries < MaxTries)
                {
                    System.Threading.Thread.Sleep(1000 * tries);
                    continue;
                }

                if (throwException) throw;
                return new TaskQueued() { success = false, message = ex.Message };
            }
        }
    }

    /// <summary>
    /// Any success status marks the result successful. Every caught failure returns success false
    /// with status, detail and error all null, so only throwException exposes the reason.
    /// </summary>
    public async Task<TaskResult> GetTasksResultAsync(string taskId, bool throwException = false)
    {
        try
        {

            var res = await Simple.GetAsync<TaskResult>($"{BaseUri}task/{taskId}", customTimeout: Timeout);            
            res.success = true;
            return res;

        }
        catch (HttpRequestException ex)
        {

            // A missing status code counts as 0, so failures with no response fall through to the
            // final return.
            if (((int?)ex.StatusCode ?? 0) >= 500)
            {
                // server side internal error
                if (throwException) throw;
                return new TaskResult() { success = false };


            }
            if (((int?)ex.StatusCode ?? 0) >= 400)
            {
                if (throwException) throw;
                return new TaskResult() { success = false };
            }

            if (throwException) throw;
            return new TaskResult() { success = false };

        }
        catch (Exception ex)
        {
            if (throwException) throw;
            return new TaskResult() { success = false};
        }

    }

    /// <summary>
    /// On any failure this returns an empty TaskList with tasks and detail null, which looks the
    /// same as an empty reply unless throwException is set.
    /// </summary>
    public async Task<TaskList> GetAllTasksStatusAsync(bool throwException = false)
    {
        try
        {

            return await Simple.GetAsync<TaskList>($"{BaseUri}task/all", customTimeout: Timeout);
            
        }
        catch (HttpRequestException ex)
        {

            if (((int?)ex.StatusCode ?? 0) >= 500)
            {
                // server side internal error
                if (throwException) throw;
                return new TaskList();


            }
            if (((int?)ex.StatusCode ?? 0) >= 400)
            {
                if (throwException) throw;
                return new TaskList();
            }

            if (throwException) throw;
            return new TaskList();

        }
        catch (Exception ex)
        {
            if (throwException) throw;
            return new TaskList();
        }

    }




}
