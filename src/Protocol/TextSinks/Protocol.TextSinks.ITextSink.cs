/*
 * Connection observer that also accepts text, one string at a time.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Net.Observers;

namespace Protocol.TextSinks
{
	internal interface ITextSink : IConnectionObserver
	{
		void WriteText(string p0);
	}
}
