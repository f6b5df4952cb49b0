/*
 * Reply to a queue request: identifier names the job for polling, success is set by Client rather
 * than the server, and message or detail carries error text.
 */
using System.Net.Http;

namespace WhisperXApi;

public class TaskQueued
{
    public string? identifier { get; set; }    
    public string? message { get; set; } = null;
    public bool success { get; set; } = false;
    public string? detail { get; set; } = null;

}
