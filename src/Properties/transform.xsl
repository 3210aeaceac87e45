<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="html" encoding="utf-8"/>
	<xsl:template match="/diary">
		<html>
			<body>
				<xsl:for-each select="day">
					<h1><xsl:value-of select="@id"/></h1>
					<xsl:for-each select="*">
						<h2><xsl:value-of select="time"/></h2>
						<xsl:for-each select="location">
							<h3><xsl:value-of select="@id"/></h3>
							<xsl:for-each select="text|image[@internaltype]">
								<xsl:choose>
									<xsl:when test="self::text"><p><xsl:value-of select="."/></p></xsl:when>
									<xsl:otherwise><img src="{.}"/></xsl:otherwise>
								</xsl:choose>
							</xsl:for-each>
						</xsl:for-each>
					</xsl:for-each>
				</xsl:for-each>
			</body>
		</html>
	</xsl:template>
</xsl:stylesheet>
