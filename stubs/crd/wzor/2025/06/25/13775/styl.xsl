<?xml version="1.0" encoding="UTF-8"?>
<!-- Stand-in FA(3) stylesheet written for this project (not the published one): shows the
     invoice's main fields and $KsefNumber, which the program injects, and imports the common
     stylesheet by its crd.gov.pl address. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fa="http://crd.gov.pl/wzor/2025/06/25/13775/">
  <xsl:import href="http://crd.gov.pl/xml/wspolne/szablony.xsl"/>
  <xsl:output method="html" encoding="UTF-8"/>
  <xsl:template match="/fa:Faktura">
    <html><head><meta charset="UTF-8"/><title>Faktura <xsl:value-of select="fa:Fa/fa:P_2"/></title></head>
      <body>
        <h1>Faktura <xsl:value-of select="fa:Fa/fa:P_2"/></h1>
        <p>Numer KSeF: <xsl:value-of select="$KsefNumber"/></p>
        <p>Data wystawienia: <xsl:value-of select="fa:Fa/fa:P_1"/></p>
        <xsl:call-template name="Podmiot"><xsl:with-param name="rola" select="'Sprzedawca'"/><xsl:with-param name="dane" select="fa:Podmiot1/fa:DaneIdentyfikacyjne"/></xsl:call-template>
        <xsl:call-template name="Podmiot"><xsl:with-param name="rola" select="'Nabywca'"/><xsl:with-param name="dane" select="fa:Podmiot2/fa:DaneIdentyfikacyjne"/></xsl:call-template>
        <table border="1">
          <tr><td>Netto</td><td><xsl:value-of select="sum(fa:Fa/*[starts-with(local-name(), 'P_13_')])"/></td></tr>
          <tr><td>VAT</td><td><xsl:value-of select="sum(fa:Fa/*[starts-with(local-name(), 'P_14_') and substring(local-name(), string-length(local-name())) != 'W'])"/></td></tr>
          <tr><td>Brutto</td><td><xsl:value-of select="fa:Fa/fa:P_15"/>&#160;<xsl:value-of select="fa:Fa/fa:KodWaluty"/></td></tr>
        </table>
        <xsl:call-template name="Stopka"/>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
