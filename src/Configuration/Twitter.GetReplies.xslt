<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <!-- Each reply becomes a new record, linked to the sender's contact, found by screen name or created. -->
  <xsl:template match="/statuses">
    <records source="Twitter" crm_entity="meldaza_reply" source_object="replies">
      <xsl:for-each select="status">
        <record crm_id="">
          <attrib crm_name="meldaza_statusid" crm_type="StringProperty"><xsl:value-of select="id"/></attrib>
          <attrib crm_name="meldaza_text" crm_type="StringProperty"><xsl:value-of select="text"/></attrib>
          <attrib crm_name="meldaza_createdon" crm_type="CrmDateTimeProperty"><xsl:value-of select="created_at"/></attrib>
          <!-- Last, as a new record reads nothing after its first lookup. -->
          <lookup crm_name="meldaza_contactid" entity_name="contact" search="nickname" search_key="{user/screen_name}" action="CreateIfAbsent">
            <attrib crm_name="nickname" crm_type="StringProperty" force_update="false"><xsl:value-of select="user/screen_name"/></attrib>
          </lookup>
        </record>
      </xsl:for-each>
    </records>
  </xsl:template>
</xsl:stylesheet>
