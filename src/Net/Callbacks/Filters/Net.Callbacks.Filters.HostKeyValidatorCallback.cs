/*
 * Returns a bool for the HostKeyInfo it is given, so the caller can act on that answer.
 */
namespace Net.Callbacks.Filters
{
	internal delegate bool HostKeyValidatorCallback(HostKeyInfo connectionInfo);
}
