/*
 * Gives each of the app's texts an enum member, so code picks a text by value; the msg_, status_
 * and email_log_ prefixes group messages, status labels and log e-mail parts.
 */
namespace Meltalor.Extractor.App
{
	/// <summary>
	/// Ids of the strings in Resources/Resource.resx.
	/// </summary>
	public enum LiStringId
	{
		appTitle,
		autoFindSource,
		desUriSameAsSource,
		email_log_address,
		email_log_body,
		email_log_subject,
		msg_cantPerformOnWorking,
		msg_couldntFindAnyTS,
		msg_couldntFindAppTs,
		msg_foundNewVersionInstallNotSupported,
		msg_foundSomeTsFiles,
		msg_noDesStorage,
		msg_noRemovableStorage,
		msg_noSrcStorage,
		msg_notAvailableOnRemote,
		msg_notEnoughSpace,
		msg_setTsFormat,
		msg_someFilesCorrupted,
		msg_userHasCanceledOperation,
		status_ready,
		status_working
	}
}
