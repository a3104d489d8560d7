using System.Threading;
using System.Threading.Tasks;

namespace SyteDor.WSHandlerV2
{
    partial class Program
    {
        private static int initRun;

        /// <summary>
        /// Refreshes the token, fetches the task list with a client that carries the refreshed
        /// token, then connects and subscribes. A step that fails runs Init again itself; the run
        /// it interrupted then stops, so only one connection is made.
        /// </summary>
        public static async Task Init(string env, string token, bool isDev)
        {
            int run = Interlocked.Increment(ref initRun);
            setEnvAndToken(env, token, isDev);
            setUrls();

            await refreshToken(generateHttpClient());
            if (run != initRun)
                return;

            clientHttp = generateHttpClient();
            await getAgentTaskList(clientHttp);
            if (run != initRun)
                return;

            await Connect();
        }
    }
}
