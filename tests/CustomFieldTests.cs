/*
 * Checks the schema changes that custom-field records cause when they are created, deleted or
 * change state through the host. A matching attribute is added to or removed from account, a row
 * is added to or removed from the form's Custom_Fields section, and each change publishes. The
 * option value on a record picks the attribute type and its settings carry the limits. The
 * attribute gets the prefixed lower-case schema name and the record's label as its display name.
 * Rows() reads the form XML back so row order and control class ids can be compared. Two tests run
 * the pre-validation plug-in on bare hosts to check how it behaves under a concurrent call or a
 * missing pre-image.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CrmHost;
using Example;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Plugins.CustomFields;
using Xunit;

namespace Tests
{
    public class CustomFieldTests : HostTest
    {
        /// <summary>
        /// Option values of the field-type and entity choices on the custom-field record. Account
        /// shares its number with String because the two belong to different choices.
        /// </summary>
        private const int String = 100000000, Integer = 100000001, OptionSet = 100000002, Account = 100000000;
        /// <summary>
        /// Control class ids that integer and option-set rows are expected to carry. The string
        /// class id comes from Schema.
        /// </summary>
        private const string IntClassId = "{C6D124CA-7EDA-4A60-AEA9-7FB8D318B68F}", PickListClassId = "{3EF39988-22BB-4f0b-BBBE-64B5A3748AEE}";

        /// <summary>
        /// ocl_entity always points at account here. The settings are name/value pairs passed
        /// straight to Program.Record.
        /// </summary>
        private static Entity FieldRecord(string schemaName, int type, params object[] settings)
        {
            Entity field = Program.Record("ocl_customfield", settings);
            field["ocl_name"] = schemaName + " label";
            field["ocl_schemaname"] = schemaName;
            field["ocl_fieldtype"] = new OptionSetValue(type);
            field["ocl_entity"] = new OptionSetValue(Account);
            return field;
        }

        private Guid Field(string schemaName, int type, params object[] settings)
        {
            return Host.Create(FieldRecord(schemaName, type, settings));
        }

        /// <summary>
        /// Builds a host with the schema loaded and only the given plug-in registered, on
        /// custom-field Create at stage 10, unlike the full setup that Program.Start gives.
        /// </summary>
        private static Host Bare(IPlugin plugin)
        {
            var host = new Host();
            Schema.Load(host.Org);
            host.Register(plugin, "Create", "ocl_customfield", 10);
            return host;
        }

        /// <summary>The datafieldname and classid of each row in account's Custom_Fields section.</summary>
        private string[] Rows()
        {
            // Only the first control of each row counts. A row without a control, such as a
            // spacer, adds nothing.
            return XElement.Parse(Program.FormRows(Host)).Elements("row")
                .SelectMany(r => r.Descendants("control").Take(1)).Select(c => (string)c.Attribute("datafieldname") + " " + (string)c.Attribute("classid")).ToArray();
        }

        [Fact]
        public void EachTypeCreatesItsFieldOnTheEntityAndItsFormRow()
        {
            Field("Code", String, "ocl_maxlength", 20);
            Field("Seats", Integer, "ocl_minvalue", 1, "ocl_maxvalue", 50);
            Field("Tier", OptionSet, "ocl_options", "Gold,Silver,Bronze");

            Assert.Equal(20, ((StringAttributeMetadata)Host.Org.Attribute("account", "ocl_code")).MaxLength);
            var seats = (IntegerAttributeMetadata)Host.Org.Attribute("account", "ocl_seats");
            Assert.Equal(1, seats.MinValue);
            Assert.Equal(50, seats.MaxValue);
            var tier = (PicklistAttributeMetadata)Host.Org.Attribute("account", "ocl_tier");
            Assert.Equal(new[] { "Gold", "Silver", "Bronze" }, tier.OptionSet.Options.Select(o => o.Label.LocalizedLabels[0].Label));
            Assert.Equal("Code label", Host.Org.Attribute("account", "ocl_code").DisplayName.LocalizedLabels[0].Label);
            Assert.Equal(new[] { "ocl_code " + Schema.StringClassId, "ocl_seats " + IntClassId, "ocl_tier " + PickListClassId }, Rows());
            // Each of the three creates publishes once.
            Assert.Equal(3, Host.Org.Publishes);
        }

        [Fact]
        public void AnIntegerFieldWithBlankBoundsLeavesThemToThePlatform()
        {
            // With no min or max given, both bounds stay null instead of taking a default.
            Field("Seats", Integer);

            var seats = (IntegerAttributeMetadata)Host.Org.Attribute("account", "ocl_seats");
            Assert.Null(seats.MinValue);
            Assert.Null(seats.MaxValue);
        }

        [Fact]
        public void AFrenchSpeakingUserGetsFrenchLabelsAndTheTypeIsStillReadInEnglish()
        {
            // 1036 is the French locale id. The French labels added to each field-type option are
            // the test's own.
            Service.Update(new Entity("usersettings", Host.UserId) { ["uilanguageid"] = 1036 });
            var types = ((PicklistAttributeMetadata)Host.Org.Attribute("ocl_customfield", "ocl_fieldtype")).OptionSet.Options;
            foreach (var (option, french) in types.Zip(new[] { "Texte", "Entier", "Groupe d'options" })) option.Label.LocalizedLabels.Add(new LocalizedLabel(french, 1036));

            Field("Code", String, "ocl_maxlength", 20);

            // The display label is made only in the user's language, with no English copy, yet the
            // String type was still recognised.
            Assert.Equal(1036, Host.Org.Attribute("account", "ocl_code").DisplayName.LocalizedLabels.Single().LanguageCode);
        }

        [Fact]
        public void ACreateStartedMeanwhileOnTheSameInstanceLeavesThisCallsContextAlone()
        {
            // One plug-in instance serves two bare hosts. The outer create's first organization
            // request runs a whole create on the other host, and each organization must end up
            // with only its own field.
            var plugin = new CustomFieldsPreValidation();
            Host other = Bare(plugin);
            Host host = Bare(new Meanwhile(plugin, () => other.Create(FieldRecord("Seats", Integer))));

            host.Create(FieldRecord("Code", String, "ocl_maxlength", 20));

            Assert.NotNull(host.Org.Attribute("account", "ocl_code"));
            Assert.Null(other.Org.Attribute("account", "ocl_code"));
            Assert.NotNull(other.Org.Attribute("account", "ocl_seats"));
        }

        [Fact]
        public void AnUnknownFieldTypeCreatesNothingAndRaisesNothing()
        {
            // 100000099 matches none of the three types.
            Field("Code", 100000099, "ocl_maxlength", 20);

            Assert.Null(Host.Org.Attribute("account", "ocl_code"));
            Assert.Empty(Rows());
        }

        [Fact]
        public void DeleteRemovesOnlyItsRowThenTheFieldAndPublishes()
        {
            Guid code = Field("Code", String, "ocl_maxlength", 20);
            Field("Seats", Integer, "ocl_minvalue", 1, "ocl_maxvalue", 50);

            Host.Delete("ocl_customfield", code);

            Assert.Equal(new[] { "ocl_seats " + IntClassId }, Rows());
            Assert.Null(Host.Org.Attribute("account", "ocl_code"));
            // Two creates and one delete make three publishes.
            Assert.Equal(3, Host.Org.Publishes);
        }

        [Fact]
        public void OtherStatesTakeTheRowOffAndStateZeroPutsItBackForTheFieldsType()
        {
            Guid seats = Field("Seats", Integer, "ocl_minvalue", 1, "ocl_maxvalue", 50);

            // State 1 with status 2 takes the row off the form but keeps the attribute.
            Host.SetState(new EntityReference("ocl_customfield", seats), 1, 2);
            Assert.Empty(Rows());
            Assert.NotNull(Host.Org.Attribute("account", "ocl_seats"));

            // State 0 puts the row back with the integer class id, so the control is chosen from
            // the field's type.
            Host.SetState(new EntityReference("ocl_customfield", seats), 0, 1);
            Assert.Equal(new[] { "ocl_seats " + IntClassId }, Rows());
        }

        [Fact]
        public void ASpacerCellInTheSectionIsPassedOverWhenARowIsTakenOff()
        {
            Entity form = Service.RetrieveMultiple(new QueryExpression("systemform") { ColumnSet = new ColumnSet("formxml") }).Entities[0];
            // Inserts a spacer row, a cell with no control, at the top of the section, so removing
            // a row has to step over it.
            form["formxml"] = ((string)form["formxml"]).Replace("<section name='Custom_Fields'><rows>", "<section name='Custom_Fields'><rows><row><cell id='{0D5E4B1A-2C3F-4A6B-9D8E-7F1A2B3C4D5E}' userspacer='true' /></row>");
            Service.Update(form);
            Guid code = Field("Code", String, "ocl_maxlength", 20);

            Host.SetState(new EntityReference("ocl_customfield", code), 1, 2);
            Assert.Empty(Rows());
            Host.SetState(new EntityReference("ocl_customfield", code), 0, 1);
            Host.Delete("ocl_customfield", code);

            Assert.Empty(Rows());
            Assert.Null(Host.Org.Attribute("account", "ocl_code"));
            // The spacer itself is still in the form after the field's row is gone.
            Assert.Contains("userspacer", Program.FormRows(Host));
        }

        [Fact]
        public void StateChangeWithoutPreImageFails()
        {
            // A hand-built host where the plug-in handles SetStateDynamicEntity with no pre-image.
            // The record is created through Service, so no step runs on it.
            var host = new Host();
            Schema.Load(host.Org);
            host.Register(new CustomFieldsPreValidation(), "SetStateDynamicEntity", "ocl_customfield", 10);
            Guid field = host.Service.Create(Program.Record("ocl_customfield", "ocl_schemaname", "Code"));

            var error = Assert.Throws<InvalidPluginExecutionException>(() => host.SetState(new EntityReference("ocl_customfield", field), 0, 1));
            Assert.EndsWith("Missing PreImage", error.Message);
        }
    }
}
