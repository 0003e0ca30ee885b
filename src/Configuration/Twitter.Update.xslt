<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <!-- The status a post returns updates the record the step runs on. -->
  <xsl:template match="/status">
    <records source="Twitter" crm_entity="meldaza_announcement" source_object="status">
      <record crm_id="{0}">
        <attrib crm_name="meldaza_statusid" crm_type="StringProperty"><xsl:value-of select="id"/></attrib>
        <attrib crm_name="meldaza_postedon" crm_type="CrmDateTimeProperty"><xsl:value-of select="created_at"/></attrib>
      </record>
    </records>
  </xsl:template>
</xsl:stylesheet>
