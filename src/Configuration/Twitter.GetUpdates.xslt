<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <!-- Each status finds its update by status id, or creates it linked to the user account; braces are doubled for the account id's format. -->
  <xsl:template match="/statuses">
    <records source="Twitter" crm_entity="meldaza_update" source_object="user_timeline">
      <xsl:for-each select="status">
        <record crm_id="">
          <lookup crm_name="meldaza_updateid" entity_name="meldaza_update" search="meldaza_statusid" search_key="{{id}}" action="CreateIfAbsent">
            <attrib crm_name="meldaza_statusid" crm_type="StringProperty" force_update="false"><xsl:value-of select="id"/></attrib>
            <attrib crm_name="meldaza_text" crm_type="StringProperty" force_update="true"><xsl:value-of select="text"/></attrib>
            <attrib crm_name="meldaza_createdon" crm_type="CrmDateTimeProperty" force_update="true"><xsl:value-of select="created_at"/></attrib>
            <lookup crm_name="meldaza_useraccountid" entity_name="meldaza_useraccount" search="meldaza_useraccountid" search_key="{0}" action="Link"/>
          </lookup>
        </record>
      </xsl:for-each>
    </records>
  </xsl:template>
</xsl:stylesheet>
