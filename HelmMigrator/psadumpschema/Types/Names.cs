// Names of the dump format's enumerations (template items, limits, permissions, contact fields).
namespace psadumpschema.Types
{
	/// <summary>
	/// Each member's name is the exact text written for a template item, because
	/// TemplateItemNameEntity renders its value through Convert.ToString, which yields the member
	/// name. Spelling and case here are therefore the dump's vocabulary: ASP and
	/// asp_dot_net_version, or php and PERL, are separate items with separate text. Members take
	/// implicit values from 0 in the order listed, so inserting one mid-list renumbers every member
	/// after it.
	/// </summary>
	public enum TemplateItemName
	{
		actions_upon_receipt_of_mail_SA, activeuserlimit, apache_handler_id, aps_component_installation_way,
		ASP, asp_dot_net_version, ASPdotNET, build_type,
		cold_fusion_dsn_count, ColdFusion, country_restriction, custom_error_fields,
		domain_aliases, domainexpiration, dsn_count, enable_modify_domain_aliases,
		enable_modify_ftp_accounts, enable_modify_scripting, enable_modify_shared_certificate, enable_modify_subdomains,
		enable_modify_webusers, expirationpassword_period, extra_apache_content, ftp_service_flags,
		ftp_service_type, l_aliasesnum, l_aliasesnumunlim, l_allowcron,
		l_application_administration, l_application_environment_variables, l_applications, l_bandwidth,
		l_bandwidthunlim, l_coldfusionuser_dsns, l_dbases_unlim, l_disk_space,
		l_disk_spaceunlim, l_dns, l_domainsnum, l_failed_backup_attempts_per_day,
		l_ftp_users, l_git_updates, l_go_pip_maven_npm_updates, l_mailboxesnum,
		l_mailboxquotaunlim, l_maillistsnumunlim, l_max_notifications_per_day, l_max_shared_ssl_connections,
		l_mebiaquota, l_mssqldatabasesnum, l_mysqlnum, l_mysqlnumunlim,
		l_odbc_dsns, l_subdomainsnum, l_subscription_level, l_web_users,
		l_webspace_unlim, limits_disk_space, limits_is_overbooking, limits_transfer,
		logrotation_compress, logrotation_filessizebased_maxsize, logrotationPeriod, mail_auto_SA_configuration,
		mail_default_action, mail_domain_check_level, mail_domain_flags, mail_quota,
		mail_service, mail_smtpsync_by_default, mail_webmail_access, mailbox_behavior_on_mailbox_limit,
		mailbox_behavior_on_mailbox_limit_overquota, mailbox_behavior_on_temp_address_expiration, mailbox_catchall_email, mailbox_default_group,
		mailbox_dialup_access_timeout, mailbox_permanent_email_off_message, mailbox_quota, mailbox_use_catchall,
		mailbox_use_diskspace_warning, mailbox_use_hardquota, mailbox_use_mail_bounce, mailbox_use_mailbox_counter,
		mailbox_use_reschedule, mailbox_use_temporary_address, maillist_disablemasquerading, maillist_use_authentication,
		maillist_use_controladdress, maillist_use_sddb, max_ftp_accounts, miva,
		modify_dns_zone, modify_file_permission, modperl, PERL,
		php, php_handler_id, PYTHON, resource_database_server,
		sb_mssql_quota, sb_mysql5_quota, secure_sites_and_sdsw, service_aliases,
		service_awstats, service_change_ftp, service_change_mock_mail_delivery, service_change_php_mode,
		service_domain_du, service_domain_dv, service_domain_setup, service_domain_wro,
		service_domains, service_email_preferences, service_fileman, service_mail,
		service_manage_crontab, service_manage_log, service_manage_maillists, service_manage_spamfilter,
		service_manage_virusfilter, service_plan_features, service_preferences, service_resource_limits_setup,
		service_sshterm, service_web, shared_certificate_count, subscribers_for_domains,
		subscriptions_combine_ip_limits, subscriptions_IP_per_site, subscriptions_subdomains, swap_recreate_matching_ftp_limitations,
		swap_start_new_ftp_session, unlim_failed_backup_attempts_per_day, unlim_scheduled_backup_executions_per_day, web_allow_override,
		web_automatic_remove_unpublished_installation, web_insecure_path_access, web_insecure_path_process, web_logging_service_properties,
		web_statistics_awstats_maxthreshold, web_statistics_awstats_password_protected, web_statistics_service, web_users
	}

	/// <summary>
	/// Limit names in their own spelling and case, such as MaxCFDSN or MSSqlDbsQuota; written
	/// through SimpleValue&lt;T&gt;.Text, each would come out as its member name exactly.
	/// </summary>
	public enum LimitName
	{
		Bandwidth, DiskSpace, DomainAliases, GuestBook,
		MailboxesEnabled, MailBoxSize, MailRedirectsEnabled, MaxCFDSN,
		MaxDomains, MaxFTPAccounts, MaxJavaApplicationsQuota, MaxMailboxes,
		MaxMailGroupsQuota, MaxMailRedirectsQuota, MaxProtectedDirsQuota, MaxSharedSSL,
		MaxWebUsersQuota, MaxWordFPQuota, MSSqlDbsQuota, MySqlDbsQuota,
		ODBCDSN, PrivateContentQuota, SubDomains, WebStat
	}

	/// <summary>
	/// PermissionNameEntity writes the member name itself, so ASP and ASPDotNET are two distinct
	/// permissions, and renaming one changes its text in the dump. PermissionValue's members,
	/// written the same way, come out capitalized as False and True, unlike CBoolean's lower-case
	/// text.
	/// </summary>
	public enum PermissionName
	{
		ASP, ASPDotNET, CanManageAllCFObjects, ChangeLimits,
		DNSZoneManagement, FTPAccess, IpManagement, MailBoxCreate,
		MakeDomainAliases, MakeSubDomains, MakeWWW, MSExchangeAccess,
		MSSQLAccess, MySQLAccess, PerlMod, PhostingManagement,
		PHP, PostgreSQLAccess, PythonMod, SchedulerAccess,
		SharedSSLAccess, ShellAccess, UsersManagement, WebStat
	}

	/// <summary>
	/// Contact-field keys; an enum is rendered by its whole member name, so the PINFO_ prefix is
	/// part of the written text.
	/// </summary>
	public enum PInfoName
	{
		PINFO_ADDRESS, PINFO_CITY, PINFO_COMPANY,
		PINFO_CONFLICTING_INFO, PINFO_COUNTRY, PINFO_EMAIL,
		PINFO_FAX, PINFO_NAME, PINFO_PHONE,
		PINFO_POSTAL_CODE, PINFO_STATE
	}
}
