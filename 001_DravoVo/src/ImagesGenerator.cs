/*
 * Defines a base for generators that collect source paths and produce output at a target path
 * through a subclass's Generate. Sources starts empty in the constructor and is filled by
 * AddSource, so add sources before generating. The GenerateAsync overloads only run that same
 * Generate on another task.
 */
using System;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace DravoVo
{
    #region Contract

    public abstract class ImagesGenerator
    {
        #region Fields

        /// <summary>
        /// Plain List, not synchronized, so don't add sources while an async Generate is running.
        /// </summary>
        protected readonly List<String> Sources;

        #endregion

        #region Functions
        /// <summary>
        /// Progress may be null and the token may be default, which never cancels.
        /// </summary>
        public abstract Boolean Generate(String path, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken));

        public void AddSource(String path)
        {
            Sources.Add(path);
        }

        public Task<Boolean> GenerateAsync(TaskFactory factory, String path, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            // Runs on the given factory's scheduler and options, not necessarily the thread pool.
            return factory.StartNew(() => Generate(path, progress, cancelToken));
        }
        public Task<Boolean> GenerateAsync(String path, IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            // Runs on the default thread pool.
            return Task.Run(() => Generate(path, progress, cancelToken));
        }

        #endregion
        #region Construction

        protected ImagesGenerator()
        {
            Sources = new List<String>();
        }

        #endregion
    }

    #endregion
}
