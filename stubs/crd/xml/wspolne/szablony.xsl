<?xml version="1.0" encoding="UTF-8"?>
<!-- Stand-in common stylesheet written for this project (not the published one), imported by
     the stand-in FA(3) stylesheet: the templates that invoice stylesheets share. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fa="http://crd.gov.pl/wzor/2025/06/25/13775/">
  <xsl:template name="Podmiot">
    <xsl:param name="rola"/>
    <xsl:param name="dane"/>
    <p><b><xsl:value-of select="$rola"/>:</b> <xsl:value-of select="$dane/fa:Nazwa"/>, NIP <xsl:value-of select="$dane/fa:NIP"/></p>
  </xsl:template>
  <xsl:template name="Stopka">
    <p><i>Wizualizacja wspólnymi szablonami KSeF.</i></p>
  </xsl:template>
</xsl:stylesheet>
