using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyteDor.WSHandlerV2
{
    partial class Program
    {
        private static int initRun;

        /// <summary>
        /// Refreshes the token, fetches the task list with a client that carries the refreshed
        /// token, then connects and subscribes. A step that fails runs Init again itself, or, if it
        /// throws, Init does; the run it interrupted then stops, so only one connection is made.
        /// </summary>
        public static async Task Init(string env, string token, bool isDev)
        {
            int run = Interlocked.Increment(ref initRun);
            setEnvAndToken(env, token, isDev);
            setUrls();

            try
            {
                await refreshToken(generateHttpClient());
                if (run != initRun)
                    return;

                clientHttp = generateHttpClient();
                await getAgentTaskList(clientHttp);
                if (run != initRun)
                    return;

                await Connect();
            }
            catch (Exception ex)
            {
                // A step that throws, as on a reply without its data, is retried as a failed
                // request is.
                handleError(ex);
                await Task.Delay(2000);
                await Init(elnetixEnv, elnetixToken, isDevelopment);
            }
        }
    }
}
