using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Utility class that allows a caller to generate a graph visualisation
    /// from a .dot text document, using GraphViz.
    /// </summary>
    public class GraphVis : IDisposable
    {
        /// <summary>
        /// Generation complete handler.
        /// </summary>
        public delegate void GenerationCompleteHandler();
        /// <summary>
        /// Generation complete handler.
        /// </summary>
        public event GenerationCompleteHandler Finished;


        /// <summary>
        /// File path to dot graph .txt file.
        /// </summary>
        public string GraphFilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// File path to generated image.
        /// </summary>
        public string ImageFilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// GraphVis constructor.
        /// </summary>
        /// <param name="graph_file_path">Path to the input DOT script.</param>
        public GraphVis(string graph_file_path)
        {
            GraphFilePath = Path.GetFullPath(graph_file_path);
            // The image sits next to the graph file with a .gif extension: C:\g\a.dot gives
            // C:\g\a.gif.
            ImageFilePath = Path.Combine(
                Path.GetDirectoryName(GraphFilePath),
                Path.GetFileNameWithoutExtension(GraphFilePath) + ".gif");
        }


        // IDisposable

        public void Dispose()
        {
            Stop();
        }


        /// <summary>
        /// Start image generation on a separate thread.
        /// </summary>
        public void Start()
        {
            // Any run in progress is stopped first so only one task uses the fields.
            Stop();

            m_GenerationSuccess = false;
            m_Abort = false;
            m_GenerationTask = new Task(() => { ProcessGraph(); }); ;
            m_GenerationTask.Start();
        }

        /// <summary>
        /// Stop processing if running.
        /// </summary>
        public void Stop()
        {
            if(m_GenerationTask != null)
            {
                m_Abort = true;
                // Waits until the task clears the field, either when aborting or in the process
                // Exited handler.
                while(m_GenerationTask != null)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Graph generation thread task.
        /// </summary>
        private void ProcessGraph()
        {
            // wait for the graph to appear...
            while(!File.Exists(GraphFilePath))
            {
                System.Threading.Thread.Sleep(100);
                if(m_Abort)
                {
                    // Aborting is checked only while waiting for the graph file; once dot starts,
                    // Stop waits for it to exit.
                    m_GenerationTask = null;
                    return;
                }
            }

            // delete image file if need be
            if (File.Exists(ImageFilePath))
            {
                try
                {
                    File.Delete(ImageFilePath);
                }
                catch (Exception)
                {
                    // there was a problem... 
                    // ... in release this probably means the graph is being viewed, in
                    // debug, you can ignore the problem and go on.
                }
            }

            // generate the image.
            // Paths are quoted so spaces in them survive as single arguments.
            string parameter_string = string.Format("-Tgif \"{0}\" -o \"{1}\"", GraphFilePath, ImageFilePath);
            m_GenerationProcess = new Process();
            m_GenerationProcess.StartInfo.FileName = GraphVisApplication;
            m_GenerationProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            m_GenerationProcess.StartInfo.Arguments = parameter_string;
            // Attach process evnt handler
            m_GenerationProcess.EnableRaisingEvents = true;
            // The task and process are cleared here, on exit, not when ProcessGraph returns, so
            // Stop keeps waiting until dot finishes.
            m_GenerationProcess.Exited += (object o, EventArgs ea) =>
            {
               m_GenerationSuccess = (m_GenerationProcess.ExitCode == 0);
               m_GenerationProcess.Dispose();
               m_GenerationProcess = null;
               m_GenerationTask = null;
               if (Finished != null) Finished();
            };
            // Start process
            try
            {
                m_GenerationProcess.Start();
            }
            catch (Exception)
            {
                m_GenerationProcess.Dispose();
                m_GenerationProcess = null;
                m_GenerationTask = null;
            }
        }

        /// <summary>
        /// Open the generated image.
        /// </summary>
        public void Show()
        {
            // Only a zero exit code from the last run lets the image open.
            if (m_GenerationSuccess)
            {
                if ( File.Exists(ImageFilePath) )
                {
                    var p = new Process();
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.FileName = ImageFilePath;
                    // The shell opens the image in whatever viewer is registered for its type.
                    p.StartInfo.Verb = "Open";
                    p.Start();
                }
            }
        }

        private static string GraphVisApplication
        {
            get
            {
                // Resolved against the current working directory, not the assembly location.
                return Path.GetFullPath(@"..\..\..\..\3rdParty\GraphViz\bin\dot.exe");
            }
        }

        private Task m_GenerationTask;

        private Process m_GenerationProcess;

        /// <summary>
        /// Use to cancel processing.
        /// </summary>
        bool m_Abort = false;

        /// <summary>
        /// Flag for successful graph generation.
        /// </summary>
        bool m_GenerationSuccess = false;
    }
}
