/*
 * Answers a GET with an update check. It fills a CheckUpdateResponse with the caller's address,
 * this host's address and the running assembly's product version. It then downloads a version XML
 * file from the installer host into a uniquely named file beside the entry assembly, reads the
 * latest version from that file, deletes it and compares the two versions. A failed download
 * returns early with Success false. Everything after the download runs outside the try block, so
 * parsing errors there reach the caller as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyteDor.Controllers
{
    /// <summary>
    /// Result of one check; Success stays false unless the whole check ran, and an early return
    /// fills only RequesterIP, ServerIP and InstalledAgentVersion.
    /// </summary>
    public class CheckUpdateResponse
    {
        public string RequesterIP { get; set; }

        public string ServerIP { get; set; }

        public bool IsServer { get; set; }

        public string InstalledAgentVersion { get; set; }

        public string LatestVersion { get; set; }

        /// <summary>
        /// True only when the downloaded version is strictly newer than the installed one.
        /// </summary>
        public bool ShouldUpdateVersion { get; set; }

        public string LatestVersionLink { get; set; }

        public bool Success { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    public class CheckUpdateController : BaseController
    {
        private readonly ILogger<CheckUpdateController> _logger;

        public CheckUpdateController(ILogger<CheckUpdateController> logger)
        {
            _logger = logger;
        }

        [HttpGet("v1")]
        public CheckUpdateResponse Get()
        {
            // Strips the file name from the entry assembly's path to get its folder, where the
            // downloaded file is written; Replace is case-sensitive.
            var root = Assembly.GetEntryAssembly().Location.Replace("sytedor.dll", "");

            var res = new CheckUpdateResponse();
            res.RequesterIP = HttpContext.Connection.RemoteIpAddress.ToString();
            // Takes the first address that the DNS lookup of this host's own name returns, so with
            // several interfaces that order decides which one is reported.
            res.ServerIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();

            var assembly = Assembly.GetExecutingAssembly();
            // Reads the file of the executing assembly, which need not be the entry assembly used
            // for root.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            var full_agent_version = fileVersionInfo.ProductVersion;
            // ProductVersion may carry a "+" suffix: "1.4.2+9f3c" gives plusIndex 5 and
            // agent_version "1.4.2", while "1.4.2" has no plus and stays whole.
            var plusIndex = full_agent_version.IndexOf('+');
            var agent_version = (plusIndex == -1) ? full_agent_version : full_agent_version.Substring(0, plusIndex);
            // new Version throws unless the text is two to four numeric parts, so "1" or
            // "1.4.2-beta" fails here.
            var installed_agent_version = new Version(agent_version);
            res.InstalledAgentVersion = installed_agent_version.ToString();

            var domain_address = "https://installer.example/";
            // Builds version.xml under the same base address that LatestVersionLink is built from.
            var from = new Uri(domain_address + "version.xml");
            // A name of its own for each request, so that two checks at once keep their files apart.
            var destination = root + $"/version-{Guid.NewGuid()}.xml";

            // Any exception from opening the download or writing the file ends the check with
            // Success false; the message goes to the console, not to _logger.
            using(WebClient myWebClient = new WebClient())
            {
                try
                {
                    using (Stream stream = myWebClient.OpenRead(@from))
                    {
                        using (Stream file = System.IO.File.Create(destination))
                        {
                            stream.CopyTo(file);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    res.Success = false;
                    return res;
                }
            }

            var publicVersion = new XmlDocument();
            // With no resolver, the loader fetches no external DTD or entity that the file may
            // reference.
            publicVersion.XmlResolver = null;
            publicVersion.Load(destination);
            // The path is absolute: the document element must be item with a version child; if
            // nothing matches, SelectSingleNode returns null and the next line throws.
            var publicVersionNode = publicVersion.DocumentElement.SelectSingleNode("/item/version");
            var publicVersionString = publicVersionNode.InnerText;
            // Removes the temporary file once its text is read, so a successful check leaves no
            // file behind.
            System.IO.File.Delete(destination);
            var latest_version = new Version(publicVersionString);
            res.LatestVersion = latest_version.ToString();
            // Version compares part by part: latest 1.5.0 against installed 1.4.2 gives a positive
            // result and an update; equal or older gives zero or less and no update.
            var comparison_result = latest_version.CompareTo(installed_agent_version);
            if(comparison_result > 0)
            {
                res.ShouldUpdateVersion = true;
            }
            else
            {
                res.ShouldUpdateVersion = false;
            }
            // For latest 1.5.0 the link is the installer base address followed by
            // "SyteDor.v.1.5.0.exe", with the version text as Version.ToString renders it.
            res.LatestVersionLink = domain_address + "SyteDor.v." + latest_version + ".exe";
            res.Success = true;
            return res;
        }
    }
}
