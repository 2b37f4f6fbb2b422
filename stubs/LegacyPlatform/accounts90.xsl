<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the legacy source platform's (Windows panel 8.6) style sheet: its quick info
     (any tree of <client login="…"> and <domain displayName="…"> elements, as in its dumps)
     to the accounts list migrmng prints (migration-objects-list). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="xml" indent="no" />
	<xsl:template match="/">
		<migration-objects-list>
			<xsl:for-each select="//client">
				<client><name><xsl:value-of select="@login" /></name></client>
			</xsl:for-each>
			<xsl:for-each select="//domain">
				<domain><name><xsl:value-of select="@displayName" /></name></domain>
			</xsl:for-each>
		</migration-objects-list>
	</xsl:template>
</xsl:stylesheet>
