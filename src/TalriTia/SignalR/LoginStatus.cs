/*
 * Login outcomes: Success is 0, and each failure reason follows it.
 */
namespace TalriTia.SignalR;

public enum LoginStatus
{
	Success,
	MandantWrong,
	ServerGuidWrong,
	UserWrong,
	UserUnknown,
	Error,
	AppVersionTooOld,
	CustomerServerNotConnected,
}
