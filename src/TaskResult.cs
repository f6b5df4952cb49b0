/*
 * Shape of one job's state as fetched from the task endpoint or loaded from a saved file. It
 * carries the status with its derived flags, the transcript as timed segments, metadata echoing
 * the parameters the server used, and error text. success is never read from the server: Client
 * sets it true after a successful fetch and false when a request fails. Polling stops as soon as
 * result_ready turns true.
 */
using Devmasters;
using Devmasters.Net.HttpClient;

namespace WhisperXApi;

public class TaskResult
{

    /// <summary>
    /// True for failed jobs as well, which ends polling on either outcome; result_failed tells the
    /// two apart.
    /// </summary>
    public bool result_ready => status == "completed" || result_failed;
    public bool result_failed => status == "failed";
    public bool success { get; set; }
    public string? detail { get; set; } = null;
    public string? status { get; set; } = null;
    /// <summary>
    /// ToTerms yields nothing when this is null.
    /// </summary>
    public Result? result { get; set; } = null;
    public Metadata? metadata { get; set; } = null;
    public string? error { get; set; } = null;

    public class Result
    {
        public Segment[]? segments { get; set; } = null;

        public class Segment
        {
            /// <summary>
            /// ToTerms uses start only and ignores end.
            /// </summary>
            public float start { get; set; } = 0;
            public float end { get; set; } = 0;
            public string? text { get; set; } = null;
            /// <summary>
            /// Passed to Term as is, null included.
            /// </summary>
            public string? speaker { get; set; } = null;
        }

    }
    public class Metadata
    {
        public string? task_type { get; set; } = null;
        /// <summary>
        /// Echoes the RequestOptions names; decoding options sit under asr_options and
        /// voice-activity settings under vad_options.
        /// </summary>
        public Task_Params? task_params { get; set; } = null;
        public string? language { get; set; } = null;
        public string? file_name { get; set; } = null;
        public string? url { get; set; } = null;
        public float? duration { get; set; } = null;
        public float? audio_duration { get; set; } = null;

        public class Task_Params
        {
            public string language { get; set; }
            public string task { get; set; }
            public string model { get; set; }
            public string device { get; set; }
            public int device_index { get; set; }
            public int threads { get; set; }
            public int batch_size { get; set; }
            public string compute_type { get; set; }
            public string align_model { get; set; }
            public string interpolate_method { get; set; }
            public bool return_char_alignments { get; set; }
            public Asr_Options asr_options { get; set; }
            public Vad_Options vad_options { get; set; }
            public int? min_speakers { get; set; } = null;
            public int? max_speakers { get; set; } = null;

            public class Asr_Options
            {
                /// <summary>
                /// Declared as float here, though RequestOptions sends beam_size as an integer.
                /// </summary>
                public float beam_size { get; set; }
                public float patience { get; set; }
                public float length_penalty { get; set; }
                public float temperatures { get; set; }
                public float compression_ratio_threshold { get; set; }
                public float log_prob_threshold { get; set; }
                public float no_speech_threshold { get; set; }
                public string initial_prompt { get; set; }
                public int[] suppress_tokens { get; set; }
                public bool suppress_numerals { get; set; }
            }

            public class Vad_Options
            {
                public float vad_onset { get; set; }
                public float vad_offset { get; set; }
            }
        }
    }

}
