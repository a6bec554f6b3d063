/*
 * Turns records of the ocl_customfield entity into real columns on another entity and keeps a form
 * section named "Custom_Fields" in step with them. On Create it reads the field type's option
 * label, builds string, integer or option set metadata, creates the column, then appends a row for
 * it to the first form found for that entity and publishes all customizations. On Delete it
 * removes the column's row from that form, saves the form and then deletes the column. On a state
 * change, state 0 appends the row for an existing column and any other state removes it, leaving
 * the column in place. Execute fills the per-thread context, service and trace fields before any
 * helper runs, and every helper reads them from there.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;

namespace Plugins.CustomFields
{
    /// <summary>
    /// Acts on three message names, Create, Delete and SetStateDynamicEntity; for any other message
    /// Execute only connects and traces.
    /// </summary>
    public class CustomFieldsPreValidation : IPlugin
    {
        /// <summary>
        /// The platform may reuse one plugin instance across calls, even at the same time, so these
        /// fields are static per thread and reassigned at the start of every Execute.
        /// </summary>
        [ThreadStatic] private static IPluginExecutionContext context;

        /// <summary>
        /// Used once per call, to build the service below.
        /// </summary>
        [ThreadStatic] private static IOrganizationServiceFactory factory;

        /// <summary>
        /// Built for context.UserId, so every metadata, form and publish request below runs with
        /// the calling user's privileges.
        /// </summary>
        [ThreadStatic] private static IOrganizationService service;

        /// <summary>
        /// Every step writes a short trace line, so the last line in the trace log shows which step
        /// was reached before a failure.
        /// </summary>
        [ThreadStatic] private static ITracingService trace;

        #region Variables

        /// <summary>
        /// Label language of the fields created; 1033 when no language is found. Only the Create
        /// path sets it, per thread like the fields above.
        /// </summary>
        [ThreadStatic] private static int _languageCode;
        /// <summary>
        /// Put in front of ocl_schemaname wherever a column is created, found or deleted. For
        /// example, schema name "Rating" gives SchemaName "ocl_Rating" on create, and the
        /// lowercased "ocl_rating" is the logical name used in requests and matched against
        /// datafieldname in the form.
        /// </summary>
        private string _solPrefix = "ocl_";
        /// <summary>
        /// These three ids, along with _pickListClassId, are written into a new control's classid
        /// attribute. The create methods pick one by the type they create. The state-change path
        /// picks one from the retrieved AttributeType, and any other type leaves the classid empty.
        /// </summary>
        private string _intClassId = "{C6D124CA-7EDA-4A60-AEA9-7FB8D318B68F}";
        private string _strClassId = "{4273EDBD-AC1D-40D3-9FB2-095C621B552D}";
        private string _pickListClassId = "{3EF39988-22BB-4f0b-BBBE-64B5A3748AEE}";

        #endregion



        /// <summary>
        /// The three message checks are separate if blocks. One call can only carry one message
        /// name, so at most one block runs.
        /// </summary>
        public void Execute (IServiceProvider serviceProvider)
        {
            // Assigned before anything else because the helpers take no service or trace arguments
            // and read these thread-static fields.
            context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            service = factory.CreateOrganizationService(context.UserId);
            trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            trace.Trace ("Connected to CRM");

            if (context != null && context.MessageName == "Create")
            {
                // Must run before any create method, because their display names, descriptions and
                // option labels are built with _languageCode.
                setLanguageCode (context.UserId);
                trace.Trace ("Create Message");
                // On Create the target is the new record's Entity; the cast throws if the
                // parameter holds something else.
                var _entity = (Entity)context.InputParameters["Target"];
                trace.Trace ("Got Context Entity");

                // A record created without ocl_fieldtype gets no column and no form change.
                if (_entity.Contains ("ocl_fieldtype"))
                {
                    // The option label is read in English, whatever the user's language. These
                    // comparisons only match when the label text is exactly "String", "Integer" or
                    // "Option Set". An empty or other label creates nothing and raises no error.
                    var fieldType = RetrieveOptionSetText ("ocl_customfield", "ocl_fieldtype", _entity.GetAttributeValue<OptionSetValue> ("ocl_fieldtype").Value);
                    trace.Trace ("Field Type defined: " + fieldType);
                    // Each create method does the whole chain on its own: create the column, edit
                    // the form, then publish.
                    if (fieldType == "String") createStringAttribute (_entity);
                    else if (fieldType == "Integer") createIntAttribute (_entity);
                    else if (fieldType == "Option Set") createOptionSetAttribute (_entity);
                }
            }

            if (context != null && context.MessageName == "Delete")
            {
                trace.Trace ("Delete Message");
                // On Delete the target is only a reference, so the record's fields are read back
                // below. That read needs the record to still exist when this code runs.
                if (context.InputParameters.Contains ("Target") && context.InputParameters["Target"] is EntityReference)
                {
                    trace.Trace ("Get Target");
                    var target = context.InputParameters["Target"] as EntityReference;

                    trace.Trace ("Retrieve Target Entity Record");
                    // Only the two columns needed to name the column and its entity are fetched.
                    var e = service.Retrieve (target.LogicalName, target.Id, new ColumnSet ("ocl_schemaname", "ocl_entity"));

                    // The label of the ocl_entity option is used directly as an entity logical
                    // name. An option labelled "account" targets the account entity, so the labels
                    // must match logical names exactly.
                    var entName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", e.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);

                    // The type code is the key getEntityForm filters forms by.
                    var objTypeCode = getObjectTypeCode (entName);
                    trace.Trace ("Object Type Code: " + objTypeCode);

                    var form = getEntityForm (objTypeCode);
                    trace.Trace ("Got Form record");

                    // formxml is parsed as a whole document, edited in memory and written back as
                    // one string.
                    var str_formXmlForEntity = (string)form.Attributes["formxml"];
                    var doc_form = new XmlDocument ();
                    doc_form.LoadXml (str_formXmlForEntity);

                    var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
                    // The section is found by its name attribute. Every section in the form must
                    // carry a name attribute for this lookup to run.
                    var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
                    // Rows are searched only under the first rows element of that section.
                    var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();
                    var node_row = node_rows.SelectNodes ("./row").Cast<XmlNode> ();
                    foreach (var row in node_row)
                    {
                        // A row with no child nodes, such as an empty placeholder row, has no cell
                        // to inspect and is passed over.
                        if (!row.HasChildNodes)
                        {
                            trace.Trace ("No Child Nodes");
                            continue;
                        }

                        var cell = row.SelectNodes ("./cell").Cast<XmlNode> ().FirstOrDefault ();
                        var control = cell.SelectNodes ("./control").Cast<XmlNode> ().FirstOrDefault ();
                        // Only the first control of the first cell in each row is checked; a cell
                        // without one, such as a spacer, is passed over. The match is against the
                        // lowercased logical name, which is how datafieldname is stored.
                        if (control != null && control.Attributes["datafieldname"] != null && control.Attributes["datafieldname"].Value == _solPrefix + e.GetAttributeValue<string> ("ocl_schemaname").ToLower ())
                        {
                            trace.Trace ("Found Control for the Attribute. Will remove");
                            // The whole row goes, so its cell and label leave the form together
                            // with the control.
                            row.ParentNode.RemoveChild (row);
                        }
                        else
                        {
                            trace.Trace ("No datafieldname");
                        }
                    }
                    // The form is saved before the delete request runs, so the form no longer
                    // refers to the column when it is deleted.
                    form.Attributes["formxml"] = doc_form.InnerXml;
                    trace.Trace ("Update Form Record");
                    service.Update (form);

                    trace.Trace ("Create Delete Attribute Request");
                    // The column is addressed by the same lowercase prefixed name the form row was
                    // matched on.
                    var attribDelRequest = new DeleteAttributeRequest ()
                    {
                        EntityLogicalName = entName,
                        LogicalName = _solPrefix + e.GetAttributeValue<string> ("ocl_schemaname").ToLower ()
                    };

                    trace.Trace ("Execute the request");
                    service.Execute (attribDelRequest);

                    trace.Trace ("Publish Customizations");
                    // Publishing makes the saved form change take effect; until then the edited
                    // form is only saved, not published.
                    PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
                    service.Execute (publishRequest);
                }
            }

            if (context != null && context.MessageName == "SetStateDynamicEntity")
            {
                // State changes arrive through this message. EntityMoniker names the record and
                // State carries the new state code.
                trace.Trace ("Update Message");
                EntityReference moniker = (EntityReference)context.InputParameters["EntityMoniker"];
                trace.Trace ("Got Context Entity");

                OptionSetValue state = (OptionSetValue)context.InputParameters["State"];
                trace.Trace ("Check for Status Update");

                // Only 0 adds the form row back. Every other state value takes the else branch and
                // removes the row. In neither case is the column itself created or deleted.
                if (state.Value == 0)
                {
                    trace.Trace ("Activate Record");

                    trace.Trace ("Get PreImage");
                    // The step must be registered with a pre-image named "PreImage" that holds
                    // ocl_schemaname and ocl_entity. The activate branch also reads ocl_name from
                    // it for the row label.
                    if (!context.PreEntityImages.Contains ("PreImage")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Activate Record encountered an error: Missing PreImage");
                    var _preEntity = context.PreEntityImages["PreImage"];

                    trace.Trace ("Get Attribute Schema Name");
                    if (!_preEntity.Contains ("ocl_schemaname")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Activate Record encountered an error: Missing PreImage attribute (ocl_schemaname)");
                    // Keeps the schema name's case here. It is lowercased wherever a logical name
                    // is needed, e.g. "ocl_Rating" becomes "ocl_rating".
                    var _schemaName = _solPrefix + _preEntity.GetAttributeValue<string> ("ocl_schemaname");

                    trace.Trace ("Get Entity Name");
                    if (!_preEntity.Contains ("ocl_entity")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Activate Record encountered an error: Missng Attribute Value (ocl_entity)");
                    var entName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", _preEntity.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);
                    trace.Trace ("entity Name: " + entName);

                    trace.Trace ("Retrieve Attribute");
                    // RetrieveAsIfPublished lets this find the column even if its latest
                    // definition has not been published yet.
                    var attrRequest = new RetrieveAttributeRequest ()
                    {
                        EntityLogicalName = entName,
                        LogicalName = _schemaName.ToLower (),
                        RetrieveAsIfPublished = true
                    };
                    var attrResponse = (RetrieveAttributeResponse)service.Execute (attrRequest);

                    // The enum value's name decides the classid. For example,
                    // AttributeTypeCode.Picklist becomes "Picklist" and selects _pickListClassId.
                    var attrType = attrResponse.AttributeMetadata.AttributeType.ToString ();
                    var attrClassId = "";
                    if (attrType == "Picklist") attrClassId = _pickListClassId;
                    else if (attrType == "Integer") attrClassId = _intClassId;
                    else if (attrType == "String") attrClassId = _strClassId;

                    // Read from the metadata and passed to generateRow, which does not place it in
                    // the row XML.
                    var attrGuid = attrResponse.AttributeMetadata.MetadataId.Value;

                    var objTypeCode = getObjectTypeCode (entName);
                    trace.Trace ("Object Type Code: " + objTypeCode);

                    var form = getEntityForm (objTypeCode);
                    trace.Trace ("Got Form record");

                    var str_formXmlForEntity = (string)form.Attributes["formxml"];
                    var doc_form = new XmlDocument ();
                    doc_form.LoadXml (str_formXmlForEntity);

                    var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
                    var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
                    var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();

                    // Setting InnerXml to the old text plus the new row reparses the rows element,
                    // so the new row ends up as its last child.
                    node_rows.InnerXml += generateRow (attrGuid, _schemaName.ToLower (), _preEntity.GetAttributeValue<string> ("ocl_name"), attrClassId);
                    trace.Trace ("Rows Inner XML: " + node_rows.InnerXml);

                    form.Attributes["formxml"] = doc_form.InnerXml;
                    trace.Trace ("Update Form Record");
                    service.Update (form);

                    // Publish so the re-added row shows on the form.
                    PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
                    service.Execute (publishRequest);
                }
                else
                {
                    trace.Trace ("Deactivate Record");

                    trace.Trace ("Get PreImage");
                    // The deactivate branch repeats the activate branch's pre-image checks, then
                    // removes the row the same way the Delete path does.
                    if (!context.PreEntityImages.Contains ("PreImage")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Deactivate Record encountered an error: Missing PreImage");
                    var _preEntity = context.PreEntityImages["PreImage"];

                    trace.Trace ("Get Attribute Schema Name");
                    if (!_preEntity.Contains ("ocl_schemaname")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Deactivate Record encountered an error: Missing PreImage attribute - ocl_schemaname");
                    var _schemaName = _solPrefix + _preEntity.GetAttributeValue<string> ("ocl_schemaname");

                    trace.Trace ("Get Entity Name");
                    if (!_preEntity.Contains ("ocl_entity")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > Execute > SetStateDynamicEntity Message > Activate Record encountered an error: Missng Attribute Value (ocl_entity)");
                    var entName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", _preEntity.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);
                    trace.Trace ("entity Name: " + entName);

                    var objTypeCode = getObjectTypeCode (entName);
                    trace.Trace ("Object Type Code: " + objTypeCode);

                    var form = getEntityForm (objTypeCode);
                    trace.Trace ("Got Form record");

                    var str_formXmlForEntity = (string)form.Attributes["formxml"];
                    var doc_form = new XmlDocument ();
                    doc_form.LoadXml (str_formXmlForEntity);

                    var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
                    var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
                    var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();
                    var node_row = node_rows.SelectNodes ("./row").Cast<XmlNode> ();
                    // Count walks the whole row list once, just for the trace line.
                    trace.Trace ("Parse " + node_row.Count () + " Rows");
                    foreach (var row in node_row)
                    {
                        if (!row.HasChildNodes)
                        {
                            trace.Trace ("No Child Nodes");
                            continue;
                        }

                        var cell = row.SelectNodes ("./cell").Cast<XmlNode> ().FirstOrDefault ();
                        var control = cell.SelectNodes ("./control").Cast<XmlNode> ().FirstOrDefault ();
                        // Compares with the lowercased prefixed schema name, as the Delete path
                        // does, so a row added with "ocl_rating" is found for schema name
                        // "Rating".
                        if (control != null && control.Attributes["datafieldname"] != null && control.Attributes["datafieldname"].Value == _solPrefix + _preEntity.GetAttributeValue<string> ("ocl_schemaname").ToLower ())
                        {
                            trace.Trace ("Found Control for the Attribute. Will remove");
                            row.ParentNode.RemoveChild (row);
                        }
                        else
                        {
                            trace.Trace ("No datafieldname");
                        }
                    }
                    // The form is saved even if no row matched, which rewrites it unchanged.
                    form.Attributes["formxml"] = doc_form.InnerXml;
                    trace.Trace ("Update Form Record");
                    service.Update (form);

                    trace.Trace ("Publish Customizations");
                    // Publish so the removal shows on the form.
                    PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
                    service.Execute (publishRequest);
                }
            }
        }

        /// <summary>
        /// Prefers the user's own interface language from usersettings and falls back to the
        /// organization's base language. If neither is returned, 1033 is used.
        /// </summary>
        private void setLanguageCode (Guid userId)
        {
            // The default is set first, so it stays in force whenever the query returns no row or
            // neither alias is present.
            _languageCode = 1033;
            // One row is asked for, by user id. The inner link-entities join the user record and
            // its organization, so the organization's language comes back beside the user's
            // interface language.
            string Fetch = @"<fetch count='1' >
    <entity name='usersettings' >
        <attribute name='uilanguageid' alias='language' />
        <filter type='and' >
            <condition attribute='systemuserid' operator='eq' value='{0}' />
        </filter>
        <link-entity name='systemuser' from='systemuserid' to='systemuserid' link-type='inner' alias='user' >
            <attribute name='fullname' />
            <link-entity name='organization' from='organizationid' to='organizationid' alias='org'>
                <attribute name='languagecode' />
            </link-entity>
        </link-entity>
    </entity>
</fetch>";

            // The braces in the fetch text serve only the {0} placeholder, which string.Format
            // fills with the user id.
            EntityCollection ec = service.RetrieveMultiple (new FetchExpression (string.Format (Fetch, userId)));
            if (ec.Entities.Count > 0)
            {
                // Linked and aliased columns come back as AliasedValue keyed by alias, "language"
                // for the user and "org.languagecode" for the organization. If uilanguageid is
                // empty its key is absent, so the organization's code is used; a user set to 1031
                // gives 1031.
                if (ec.Entities[0].Attributes.Contains ("language")) _languageCode = (int)ec.Entities[0].GetAttributeValue<AliasedValue> ("language").Value;
                else if (ec.Entities[0].Attributes.Contains ("org.languagecode")) _languageCode = (int)ec.Entities[0].GetAttributeValue<AliasedValue> ("org.languagecode").Value;
            }
        }

        /// <summary>
        /// Builds a local (non-global) option set column from the record. It then follows the same
        /// form and publish steps as the other create methods, with the option set classid.
        /// </summary>
        private void createOptionSetAttribute (Entity entity)
        {
            trace.Trace ("createOptionSetAttribute method");
            if (!entity.Contains ("ocl_entity")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > createOptionSetAttribute: Missng Attribute Value (ocl_entity)");
            var entityName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", entity.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);
            trace.Trace ("entity Name: " + entityName);
            // ocl_options must be present. Each comma-separated piece becomes one option label
            // with its spaces kept, so "Red, Blue" gives the labels "Red" and " Blue".
            var options = entity.GetAttributeValue<string> ("ocl_options").Split (',');
            var attrCreate = new PicklistAttributeMetadata
            {
                SchemaName = _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname"),
                DisplayName = new Label (entity.GetAttributeValue<string> ("ocl_name"), _languageCode),
                RequiredLevel = new AttributeRequiredLevelManagedProperty (AttributeRequiredLevel.None),
                Description = new Label (entity.Contains ("ocl_description") ? entity.GetAttributeValue<string> ("ocl_description") : "", _languageCode),
                OptionSet = new OptionSetMetadata
                {
                    IsGlobal = false,
                    OptionSetType = OptionSetType.Picklist,
                }
            };

            foreach (var option in options)
            {
                // A null value leaves the option's number for the platform to assign. Options are
                // added in the order they appear in ocl_options.
                attrCreate.OptionSet.Options.Add (new OptionMetadata (new Label (option, _languageCode), null));
            }
            trace.Trace ("Attribute Properties Set");

            var attrRequest = new CreateAttributeRequest
            {
                EntityName = entityName,
                Attribute = attrCreate
            };

            trace.Trace ("Execute Create Attibute Request");
            // The platform creates the column here; the form steps below refer to it by its
            // lowercase logical name.
            var attrResponse = (CreateAttributeResponse)service.Execute (attrRequest);
            var guid = attrResponse.AttributeId;
            trace.Trace ("Created Attribute Id: " + guid.ToString ());

            var objTypeCode = getObjectTypeCode (entityName);
            trace.Trace ("Object Type Code: " + objTypeCode);

            var form = getEntityForm (objTypeCode);
            trace.Trace ("Got Form record");

            var str_formXmlForEntity = (string)form.Attributes["formxml"];
            var doc_form = new XmlDocument ();
            doc_form.LoadXml (str_formXmlForEntity);

            var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
            // The form must already contain a section named "Custom_Fields" for the new row to be
            // placed.
            var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
            var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();

            // The row's datafieldname is the lowercased logical name, which is the form the
            // removal code later matches on.
            node_rows.InnerXml += generateRow (guid, _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname").ToLower (), entity.GetAttributeValue<string> ("ocl_name"), _pickListClassId);
            trace.Trace ("Rows Inner XML: " + node_rows.InnerXml);

            form.Attributes["formxml"] = doc_form.InnerXml;
            trace.Trace ("Update Form Record");
            service.Update (form);

            // Publishing makes both the new column and the form row visible.
            PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
            service.Execute (publishRequest);
        }

        /// <summary>
        /// Creates a whole-number column with optional bounds and no special format, then adds it
        /// to the form like the other create methods.
        /// </summary>
        private void createIntAttribute (Entity entity)
        {
            trace.Trace ("createIntAttribute method");
            if (!entity.Contains ("ocl_entity")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > createIntAttribute: Missng Attribute Value (ocl_entity)");
            var entityName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", entity.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);
            trace.Trace ("entity Name: " + entityName);

            // Display name and description use the language found by setLanguageCode. A missing
            // ocl_description gives an empty description label.
            var attrCreate = new IntegerAttributeMetadata
            {
                SchemaName = _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname"),
                DisplayName = new Label (entity.GetAttributeValue<string> ("ocl_name"), _languageCode),
                RequiredLevel = new AttributeRequiredLevelManagedProperty (AttributeRequiredLevel.None),
                Description = new Label (entity.Contains ("ocl_description") ? entity.GetAttributeValue<string> ("ocl_description") : "", _languageCode),
                Format = IntegerFormat.None,
                // A blank bound stays null, so the platform's own limit applies.
                MaxValue = entity.GetAttributeValue<int?> ("ocl_maxvalue"),
                MinValue = entity.GetAttributeValue<int?> ("ocl_minvalue")
            };
            trace.Trace ("Attribute Properties Set");

            var attrRequest = new CreateAttributeRequest
            {
                EntityName = entityName,
                Attribute = attrCreate
            };

            trace.Trace ("Execute Create Attibute Request");
            // Bounds are checked by the platform. If the platform rejects them, for example a
            // minimum above the maximum, the exception leaves the plugin before the form is
            // touched.
            var attrResponse = (CreateAttributeResponse)service.Execute (attrRequest);
            var guid = attrResponse.AttributeId;
            trace.Trace ("Created Attribute Id: " + guid.ToString ());

            var objTypeCode = getObjectTypeCode (entityName);
            trace.Trace ("Object Type Code: " + objTypeCode);

            var form = getEntityForm (objTypeCode);
            trace.Trace ("Got Form record");

            var str_formXmlForEntity = (string)form.Attributes["formxml"];
            var doc_form = new XmlDocument ();
            doc_form.LoadXml (str_formXmlForEntity);

            var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
            var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
            var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();

            // Uses the integer classid for the control.
            node_rows.InnerXml += generateRow (guid, _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname").ToLower (), entity.GetAttributeValue<string> ("ocl_name"), _intClassId);
            trace.Trace ("Rows Inner XML: " + node_rows.InnerXml);

            form.Attributes["formxml"] = doc_form.InnerXml;
            trace.Trace ("Update Form Record");
            service.Update (form);

            PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
            service.Execute (publishRequest);
        }

        /// <summary>
        /// Creates a single-line text column, then adds it to the form like the other create
        /// methods.
        /// </summary>
        private void createStringAttribute (Entity entity)
        {
            trace.Trace ("createStringAttribute method");
            if (!entity.Contains ("ocl_entity")) throw new InvalidPluginExecutionException ("Eltadex.Assemblies > CustomFieldsPreValidation > createStringAttribute: Missng Attribute Value (ocl_entity)");
            var entityName = RetrieveOptionSetText ("ocl_customfield", "ocl_entity", entity.GetAttributeValue<OptionSetValue> ("ocl_entity").Value);
            trace.Trace ("entity Name: " + entityName);

            var attrCreate = new StringAttributeMetadata
            {
                SchemaName = _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname"),
                DisplayName = new Label (entity.GetAttributeValue<string> ("ocl_name"), _languageCode),
                RequiredLevel = new AttributeRequiredLevelManagedProperty (AttributeRequiredLevel.None),
                Description = new Label (entity.Contains ("ocl_description") ? entity.GetAttributeValue<string> ("ocl_description") : "", _languageCode),
                MaxLength = entity.GetAttributeValue<int> ("ocl_maxlength")
            };
            trace.Trace ("Attribute Properties Set");

            var attrRequest = new CreateAttributeRequest
            {
                EntityName = entityName,
                Attribute = attrCreate
            };

            trace.Trace ("Execute Create Attibute Request");
            // Any failure of the create request ends the call here, before the form is read or
            // changed.
            var attrResponse = (CreateAttributeResponse)service.Execute (attrRequest);
            var guid = attrResponse.AttributeId;
            trace.Trace ("Created Attribute Id: " + guid.ToString ());

            var objTypeCode = getObjectTypeCode (entityName);
            trace.Trace ("Object Type Code: " + objTypeCode);

            var form = getEntityForm (objTypeCode);
            trace.Trace ("Got Form record");

            var str_formXmlForEntity = (string)form.Attributes["formxml"];
            var doc_form = new XmlDocument ();
            doc_form.LoadXml (str_formXmlForEntity);

            var sections = doc_form.SelectNodes ("//section").Cast<XmlNode> ();
            var secCustomFields = sections.FirstOrDefault (s => s.Attributes["name"].Value == "Custom_Fields");
            var node_rows = secCustomFields.SelectNodes ("./rows").Cast<XmlNode> ().FirstOrDefault ();

            // Uses the string classid for the control.
            node_rows.InnerXml += generateRow (guid, _solPrefix + entity.GetAttributeValue<string> ("ocl_schemaname").ToLower (), entity.GetAttributeValue<string> ("ocl_name"), _strClassId);
            trace.Trace ("Rows Inner XML: " + node_rows.InnerXml);

            form.Attributes["formxml"] = doc_form.InnerXml;
            trace.Trace ("Update Form Record");
            service.Update (form);

            PublishAllXmlRequest publishRequest = new PublishAllXmlRequest ();
            service.Execute (publishRequest);
        }

        /// <summary>
        /// Returns one form row holding a single labelled cell and control. The cell id is a new
        /// braced GUID on every call. The label is XML-escaped, so "Size &amp; Fit" becomes "Size
        /// &amp;amp; Fit". schemaName fills both the control id and datafieldname. The label's
        /// languagecode is always 1033, whatever _languageCode holds.
        /// </summary>
        private string generateRow (Guid attrGuid, string schemaName, string label, string classid)
        {
            string returnStr = @"<row><cell id='{0}' showlabel='true' locklevel='0'><labels><label description='{1}' languagecode='1033' /></labels><control id='{2}' classid='{3}' datafieldname='{4}' disabled='false' /></cell></row>";
            // Only the label is escaped; schemaName and classid go into the single-quoted
            // attributes as they are.
            return string.Format (returnStr, "{" + Guid.NewGuid ().ToString () + "}", System.Security.SecurityElement.Escape (label), schemaName, classid, schemaName);
        }

        /// <summary>
        /// Asks for up to 20 matching forms with no sort order and returns the first one returned,
        /// or null when none match. Callers then edit that single form.
        /// </summary>
        private Entity getEntityForm (int objectTypeCode)
        {
            var fetch = @"<fetch count='20' >
    <entity name='systemform' >
        <all-attributes/>
        <filter type='and' >
            <condition attribute='objecttypecode' operator='eq' value='" + objectTypeCode + @"' />
            <condition attribute='type' operator='eq' value='2' />
            <condition attribute='formactivationstate' operator='eq' value='1' />
        </filter>
    </entity>
</fetch>";

            EntityCollection ec = service.RetrieveMultiple (new FetchExpression (fetch));
            var form = ec.Entities.FirstOrDefault ();
            return form;
        }

        /// <summary>
        /// Expects an entity logical name such as "account" and returns its numeric type code. An
        /// unknown name makes the request throw, and that exception is not caught here.
        /// </summary>
        private int getObjectTypeCode (string entSchemaName)
        {
            RetrieveEntityRequest entityRequest = new RetrieveEntityRequest ();
            entityRequest.LogicalName = entSchemaName;
            RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)service.Execute (entityRequest);
            // Value is read directly, so this requires the metadata to carry a type code.
            var objTypeCode = entityResponse.EntityMetadata.ObjectTypeCode.Value;
            return objTypeCode;
        }

        /// <summary>
        /// Returns the English (1033) label for one option value, else the user-language one, as
        /// the callers compare it with English text and entity names. Any failure, such as an
        /// unknown attribute, a non-choice field, no matching value or no label, yields an empty
        /// string instead of an exception.
        /// </summary>
        private string RetrieveOptionSetText (string entityName, string optionSetName, int optionSetValue)
        {
            // Every caller compares the result with fixed text or passes it on as an entity name.
            // The catch turns any failure into a value that matches none of the field types.
            try
            {
                //create request
                RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
                {
                    EntityLogicalName = entityName,
                    LogicalName = optionSetName
                };

                // Execute
                RetrieveAttributeResponse retrieveAttributeResult =
                (RetrieveAttributeResponse)service.Execute (retrieveAttributeRequest);

                // A cast with "as" gives null for any other metadata type, and reading OptionSet
                // from it then throws into the catch below.
                var retrievedPicklistAttributeMetadata = retrieveAttributeResult.AttributeMetadata
                    as PicklistAttributeMetadata; //Returns Picklist Attribute Metadata

                var optionsetMetadata = retrievedPicklistAttributeMetadata.OptionSet.Options;

                // For value 100000001 with an English label "Integer", this returns "Integer". If
                // that option has no 1033 label, the label in the user's language is taken
                // instead.
                string value = optionsetMetadata.Where (x => x.Value == optionSetValue).Select (x => (x.Label.LocalizedLabels.FirstOrDefault (l => l.LanguageCode == 1033) ?? x.Label.UserLocalizedLabel).Label).FirstOrDefault ();

                return value;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
