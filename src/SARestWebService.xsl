<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the report engine's answer into REST XML: the encyclopedia, its workspace, then the items
     under Diagrams, Diagrams/<diagram type>/Symbols or Definitions, named through CleanupName. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:ext="urn:SARestWebService" exclude-result-prefixes="ext">
  <xsl:param name="BasePath"/>
  <xsl:param name="Encyclopedia"/>
  <xsl:param name="Workspaceid"/>
  <xsl:param name="WorkspaceName"/>
  <xsl:param name="WorkspaceBaseline"/>
  <xsl:param name="WorkspaceDescription"/>
  <xsl:param name="WorkspacePath"/>
  <xsl:param name="TempFolder"/>
  <xsl:param name="DiagramTypeName"/>

  <xsl:template match="/Report">
    <Encyclopedia name="{$Encyclopedia}">
      <Workspace Name="{$WorkspaceName}" ID="{$Workspaceid}" Baseline="{$WorkspaceBaseline}"
          Description="{$WorkspaceDescription}" Path="{$WorkspacePath}"/>
      <xsl:if test="Item[@Class = 1] or @SelectClass = 1">
        <Diagrams>
          <xsl:apply-templates select="Item[@Class = 1]"/>
        </Diagrams>
      </xsl:if>
      <xsl:if test="Item[@Class = 2] or @SelectClass = 2">
        <Diagrams>
          <xsl:element name="{$DiagramTypeName}">
            <Symbols>
              <xsl:apply-templates select="Item[@Class = 2]"/>
            </Symbols>
          </xsl:element>
        </Diagrams>
      </xsl:if>
      <xsl:if test="Item[@Class = 3] or @SelectClass = 3">
        <Definitions>
          <xsl:apply-templates select="Item[@Class = 3]"/>
        </Definitions>
      </xsl:if>
      <xsl:copy-of select="svglink"/>
    </Encyclopedia>
  </xsl:template>

  <xsl:template match="Item">
    <xsl:variable name="Type" select="ext:CleanupName(string(@TypeName))"/>
    <xsl:element name="{$Type}">
      <Name><xsl:value-of select="@Name"/></Name>
      <Identity><xsl:value-of select="@Identity"/></Identity>
      <WorkspaceId><xsl:value-of select="@WorkspaceId"/></WorkspaceId>
      <xsl:if test="@Class = 1">
        <href><xsl:value-of select="concat($BasePath, '/Diagrams/', $Type, '/', @Identity)"/></href>
      </xsl:if>
      <xsl:if test="@Class = 3">
        <href><xsl:value-of select="concat($BasePath, '/Definitions/', $Type, '/', @Identity)"/></href>
      </xsl:if>
      <xsl:for-each select="Property">
        <xsl:element name="{concat('prp_', ext:CleanupName(string(@Label)))}">
          <xsl:value-of select="."/>
        </xsl:element>
      </xsl:for-each>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
