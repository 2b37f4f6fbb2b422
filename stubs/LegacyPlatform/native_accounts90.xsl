<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the legacy source platform's (Windows panel 8.6) style sheet: the selected
     accounts (migration-objects-list) to the legacy selection, <client><name> and <domain><name>
     entries, as the pre9 migration hook reads them. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="xml" indent="no" />
	<xsl:template match="/">
		<selection>
			<xsl:for-each select="//client">
				<client><name><xsl:value-of select="name" /></name></client>
			</xsl:for-each>
			<xsl:for-each select="//domain">
				<domain><name><xsl:value-of select="name" /></name></domain>
			</xsl:for-each>
		</selection>
	</xsl:template>
</xsl:stylesheet>
