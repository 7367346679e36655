/*
 * Declares the column layouts used to turn XML records into flat table rows. Each static list
 * pairs an output column name, and sometimes a data type, with either an XPath read relative to
 * one record node or a function that computes a value from that node. Accounts, web properties,
 * profiles, custom dimensions, custom metrics, segments and metadata each get one flat list. Goals
 * are split into a main list plus child lists for URL destination steps, event conditions and
 * visit thresholds. Every goal-related list starts with a goalKey column built from the profileId
 * and id of the same goal element, so child rows can be matched back to their goal row.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// Holds only static, read-only selector lists and the private helpers that feed their function
/// columns. Nothing here keeps state between calls, so the lists can be shared by every caller. A
/// new column is added by appending a selector, and the position of an entry in its list is the
/// only ordering it has.
/// </summary>
internal class SELS
{
    /// <summary>
    /// Matches the delegate shape used by SelectorFunction.GetValue, taking the record node and a
    /// namespace manager, so it can be passed as a method group in the ACCOUNTS, WEB_PROPERTIES and
    /// WEB_PROFILES lists. It returns a string rather than a typed value, which means the
    /// permissions column carries no Type setting in those lists.
    /// </summary>
    private static object getCSVOfEffectivePermissions(XmlNode n, XmlNamespaceManager nsm)
    {
        // The XmlNode indexer picks the first child element named permissions, and every effective
        // element under it contributes its text in document order. ToArray fixes the sequence
        // before joining.
        var ns = n["permissions"].SafeSelectNodes("effective").Select(x => x.InnerText)
                                .ToArray();


        // Joins the texts with commas and no spaces, so effective elements holding A and B give
        // "A,B", a single element gives just its text, and no effective elements at all give an
        // empty string, because string.Join over an empty array returns "".
        return string.Join(",", ns);
    }

    /// <summary>
    /// Columns for an account record, each read from a direct child element of the account node.
    /// The first four use the SelectorXPath constructor that takes only a path, so their type is
    /// whatever that constructor sets. Only created and updated are typed, as datetime. The
    /// permissions_effective column flattens the nested permissions list into one comma-separated
    /// string.
    /// </summary>
    internal static readonly List<Selector> ACCOUNTS = new List<Selector>() {new SelectorXPath("id"),
                                                            new SelectorXPath("kind"),
                                                            new SelectorXPath("selfLink"),
                                                            new SelectorXPath("name"),
                                                            new SelectorFunction("permissions_effective"){
                                                                GetValue = getCSVOfEffectivePermissions
                                                            },
                                                            new SelectorXPath(){XPath="created",
                                                                 Name="created",
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath(){XPath="updated",
                                                                 Name="updated",
                                                                 Type=eDataType.datetime
                                                            },
    };


    /// <summary>
    /// Columns for a web property record. Every XPath is a plain child name, so each value comes
    /// from a direct child of the property node, and each column name equals its path. profileCount
    /// is the only integer column, and created and updated are datetime. Entries without a Type
    /// keep the selector's default type. The permissions column reuses the same comma-joining
    /// helper as accounts.
    /// </summary>
    internal static readonly List<Selector> WEB_PROPERTIES = new List<Selector>() {new SelectorXPath(){XPath="id",
                                                                        Name="id"
                                                            },
                                                            new SelectorXPath(){XPath="accountId",
                                                                 Name="accountId"
                                                            },
                                                            new SelectorXPath(){XPath="internalWebPropertyId",
                                                                 Name="internalWebPropertyId"
                                                            },
                                                            new SelectorXPath(){XPath="name",
                                                                 Name="name"
                                                            },
                                                            new SelectorXPath(){XPath="websiteUrl",
                                                                 Name="websiteUrl"
                                                            },
                                                            new SelectorXPath(){XPath="level",
                                                                 Name="level"
                                                            },
                                                             new SelectorXPath(){XPath="profileCount",
                                                                 Name="profileCount",
                                                                 Type=eDataType.integer
                                                            },
                                                            new SelectorFunction("permissions_effective"){
                                                                GetValue = getCSVOfEffectivePermissions
                                                            },
                                                            new SelectorXPath()
                                                            {
                                                                 XPath="created",
                                                                 Name="created",
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath(){XPath="updated",
                                                                 Name="updated",                                                                  
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath(){XPath="industryVertical",
                                                                 Name="industryVertical"
                                                            },
                                                            new SelectorXPath(){XPath="defaultProfileId",
                                                                 Name="defaultProfileId"
                                                            },
    };

    /// <summary>
    /// Columns for a profile (view) record, read from direct children of the profile node. Only
    /// eCommerceTracking is typed boolean. The other flag-like fields, such as botFilteringEnabled,
    /// stripSiteSearchQueryParameters and enhancedECommerceTracking, carry no Type and therefore
    /// keep the selector default. created and updated are datetime. List order sets column order
    /// for these rows.
    /// </summary>
    internal static readonly List<Selector> WEB_PROFILES = new List<Selector>() {  new SelectorXPath(){XPath="id",
                                                                        Name="id"
                                                            },
                                                            new SelectorXPath(){XPath="accountId",
                                                                 Name="accountId"
                                                            },
                                                            new SelectorXPath(){XPath="webPropertyId",
                                                                 Name="webPropertyId"
                                                            },
                                                            new SelectorXPath(){XPath="internalWebPropertyId",
                                                                 Name="internalWebPropertyId"
                                                            },
                                                            new SelectorXPath(){XPath="name",
                                                                 Name="name"
                                                            },
                                                             new SelectorXPath(){XPath="currency",
                                                                 Name="currency"
                                                            },
                                                             new SelectorXPath(){XPath="timezone",
                                                                 Name="timezone"
                                                            },
                                                             new SelectorXPath(){XPath="websiteUrl",
                                                                 Name="websiteUrl"
                                                            },
                                                             new SelectorXPath(){XPath="type",
                                                                 Name="type"
                                                            },
                                                            new SelectorFunction("permissions_effective"){
                                                                GetValue = getCSVOfEffectivePermissions
                                                            },
                                                            new SelectorXPath()
                                                            {
                                                                 XPath="created",
                                                                 Name="created",
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath(){XPath="updated",
                                                                 Name="updated",                                                                  
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath()
                                                            {
                                                                 XPath="eCommerceTracking",
                                                                 Name="eCommerceTracking",
                                                                 Type=eDataType.boolean
                                                            },
                                                            new SelectorXPath(){XPath="defaultPage",
                                                                 Name="defaultPage"
                                                            },
                                                            new SelectorXPath(){XPath="siteSearchQueryParameters",
                                                                 Name="siteSearchQueryParameters"
                                                            },
                                                            new SelectorXPath(){XPath="stripSiteSearchQueryParameters",
                                                                 Name="stripSiteSearchQueryParameters"
                                                            },
                                                            new SelectorXPath(){XPath="botFilteringEnabled",
                                                                 Name="botFilteringEnabled"
                                                            },
                                                            new SelectorXPath(){XPath="enhancedECommerceTracking",
                                                                 Name="enhancedECommerceTracking"
                                                            },
        
        
    };


    /// <summary>
    /// Columns for a custom dimension record. Every entry sets its Type explicitly: text fields are
    /// varchar, index is integer, active is boolean, and created and updated are datetime. The
    /// order of the entries sets the column order of the rows.
    /// </summary>
    internal static readonly List<Selector> CUSTOM_DIMENSIONS = new List<Selector>() {  new SelectorXPath()
                                                                    {
                                                                        // The id column is read straight from the dimension
                                                                        // node's id child and stored as text.
                                                                        XPath="id",
                                                                        Name="id",
                                                                        Type=eDataType.varchar
                                                                    },
                                                            new SelectorXPath(){XPath="accountId",
                                                                 Name="accountId",
                                                                  Type=eDataType.varchar

                                                            },
                                                            new SelectorXPath(){XPath="webPropertyId",
                                                                 Name="webPropertyId",
                                                                 Type=eDataType.varchar
                                                            },                                                         
                                                            new SelectorXPath(){XPath="name",
                                                                 Name="name",
                                                                 Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="index",
                                                                 Name="index",
                                                                 Type=eDataType.integer
                                                            },
                                                            new SelectorXPath(){XPath="scope",
                                                                Name="scope",
                                                                 Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="active",
                                                                 Name="active",
                                                                 Type=eDataType.boolean
                                                            },
                                                            new SelectorXPath()
                                                            {
                                                                 XPath="created",
                                                                 Name="created",
                                                                 Type=eDataType.datetime
                                                            },
                                                            new SelectorXPath(){XPath="updated",
                                                                 Name="updated",  
                                                                 Type=eDataType.datetime
                                                            },
    };

    /// <summary>
    /// Columns for a custom metric record. The layout matches custom dimensions, plus type,
    /// min_value and max_value; the two bounds are typed integer, so their text must parse as whole
    /// numbers under that type.
    /// </summary>
    internal static readonly List<Selector> CUSTOM_METRICS = new List<Selector>() {  new SelectorXPath()
                                                            {
                                                                // The id column is read from the metric node's id
                                                                // child and kept as varchar, like the dimension id.
                                                                XPath="id",
                                                                Name="id",
                                                                Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="accountId",
                                                                    Name="accountId",
                                                                    Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="webPropertyId",
                                                                    Name="webPropertyId",
                                                                    Type=eDataType.varchar
                                                            },
                                                             new SelectorXPath(){XPath="name",
                                                                    Name="name",
                                                                    Type=eDataType.varchar
                                                            },
                                                             new SelectorXPath(){XPath="index",
                                                                    Name="index",
                                                                    Type=eDataType.integer
                                                            },
                                                             new SelectorXPath(){XPath="scope",
                                                                    Name="scope",
                                                                    Type=eDataType.varchar
                                                            },
                                                             new SelectorXPath(){XPath="active",
                                                                    Name="active",
                                                                    Type=eDataType.boolean
                                                            },
                                                             new SelectorXPath(){XPath="type",
                                                                    Name="type",
                                                                    Type=eDataType.varchar
                                                            },
                                                             new SelectorXPath(){XPath="min_value",
                                                                    Name="min_value",
                                                                    Type=eDataType.integer
                                                            },
                                                             new SelectorXPath(){XPath="max_value",
                                                                    Name="max_value",
                                                                    Type=eDataType.integer
                                                            },
                                                             new SelectorXPath(){XPath="created",
                                                                    Name="created",
                                                                    Type=eDataType.datetime
                                                            },
                                                             new SelectorXPath(){XPath="updated",
                                                                    Name="updated",
                                                                    Type=eDataType.datetime
                                                            },
    };


    /// <summary>
    /// Columns for a goal record, read with the goal element itself as the context node. goalKey
    /// comes first and is produced by CreateKey from this same node. For a goal whose profileId
    /// child holds 123 and whose id holds 7, the key is "123:7". value is typed Decimal, active is
    /// boolean, and created and updated are datetime.
    /// </summary>
    internal static readonly List<Selector> GOALS = new List<Selector>() {
        new SelectorFunction("goalKey"){ GetValue=CreateKey()  },
        new SelectorXPath(){XPath="id",
            Name="id",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="accountId",
                Name="accountId",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="webPropertyId",
                Name="webPropertyId",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="internalWebPropertyId",
                Name="internalWebPropertyId",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="profileId",
                Name="profileId",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="name",
                Name="name",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="value",
                Name="value",
                Type=eDataType.Decimal
        },
        new SelectorXPath(){XPath="active",
                Name="active",
                Type=eDataType.boolean
        },
        new SelectorXPath(){XPath="type",
                Name="type",
                Type=eDataType.varchar
        },


        new SelectorXPath(){XPath="created",
                Name="created",
                Type=eDataType.datetime
        },

        new SelectorXPath(){XPath="updated",
                Name="updated",
                Type=eDataType.datetime
        }
    };

    /// <summary>
    /// Columns for URL destination steps, one row per step element. The step node is the context,
    /// so number, name and url come from the step, while the ../ paths read url, caseSensitive,
    /// matchType and firstStepRequired from the step's parent. Those parent values therefore repeat
    /// on every step row of the same goal. goalKey uses CreateKeyForParentNodes, which climbs two
    /// levels from the step to reach the goal element that holds id and profileId.
    /// </summary>
    internal static readonly List<Selector> URLDESTINATIONS = new List<Selector>() {
        new SelectorFunction("goalKey"){ GetValue=CreateKeyForParentNodes()  },
        new SelectorXPath(){XPath="../url",
            Name ="urlDestinationDetails_url",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="../caseSensitive",
                Name ="urlDestinationDetails_caseSensitive",
                Type=eDataType.boolean

        },
        new SelectorXPath(){XPath="../matchType",
                Name ="urlDestinationDetails_matchType",
                Type=eDataType.varchar

        },
        new SelectorXPath(){XPath="../firstStepRequired",

                Name ="urlDestinationDetails_firstStepRequired",
                Type=eDataType.boolean
        },
        new SelectorXPath(){XPath="number",
                Name ="urlDestinationDetails_steps_number",
                Type=eDataType.integer,

        },
        new SelectorXPath(){XPath="name",

                Name ="urlDestinationDetails_steps_name",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="url",
                Name ="urlDestinationDetails_steps_url",
                Type=eDataType.varchar
        }
    };


    /// <summary>
    /// Columns for event conditions, one row per condition element. useEventValue is read from the
    /// condition's parent through ../ and repeats on every condition row. The other fields come
    /// from the condition node itself, and comparisonValue is typed integer. goalKey again climbs
    /// two levels to the goal element, so this layout only fits nodes nested exactly two levels
    /// below a goal.
    /// </summary>
    internal static readonly List<Selector> EVENTDETAILS = new List<Selector>() {
        new SelectorFunction("goalKey"){ GetValue=CreateKeyForParentNodes()  },
        new SelectorXPath(){XPath="../useEventValue",
                Name ="eventDetails_useEventValue",
                Type=eDataType.boolean
        },

        new SelectorXPath(){XPath="type",
                Name ="eventDetails_eventConditions_type",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="matchType",
                Name ="eventDetails_eventConditions_matchType",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="expression",
                Name ="eventDetails_eventConditions_expression",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="comparisonType",
                Name ="eventDetails_eventConditions_comparisonType",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="comparisonValue",
                Name ="eventDetails_eventConditions_comparisonValue",
                Type=eDataType.integer
        }
    };


    /// <summary>
    /// Columns for a goal's page-count threshold, evaluated with the goal element as context, like
    /// GOALS. That is why goalKey uses CreateKey and the values are read one level down under
    /// visitNumPagesDetails. The column names are set by hand here and do not mirror the child
    /// element names.
    /// </summary>
    internal static readonly List<Selector> VISIT_NUM_PAGES = new List<Selector>() {
        new SelectorFunction("goalKey"){ GetValue=CreateKey()},
               new SelectorXPath(){XPath="visitNumPagesDetails/comparisonType",
                    Name ="visitNumPagesDetails_Type",
                    Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="visitNumPagesDetails/comparisonValue",
                Name ="visitNumPagesDetails_Value",
                Type=eDataType.integer
        }
    };


    /// <summary>
    /// Columns for a goal's time-on-site threshold, also evaluated on the goal element itself. The
    /// key therefore uses CreateKey, and both values come from the visitTimeOnSiteDetails child,
    /// with comparisonValue typed integer.
    /// </summary>
    internal static readonly List<Selector> VISIT_TIME_ON_SITE = new List<Selector>() {
        new SelectorFunction("goalKey"){ GetValue=CreateKey()},
        new SelectorXPath(){XPath="visitTimeOnSiteDetails/comparisonType",
                Name ="visitTimeOnSiteDetails_comparisonType",
                Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="visitTimeOnSiteDetails/comparisonValue",
        Name ="visitTimeOnSiteDetails_comparisonValue",
        Type=eDataType.integer
        }
    };
    /// <summary>
    /// Columns for a segment record, all read from direct children of the segment node. definition
    /// is kept as plain varchar text, and created and updated are datetime.
    /// </summary>
    internal static readonly List<Selector> SEGMENTS = new List<Selector>() {  new SelectorXPath(){XPath="id",
                                                                        Name="id",
                                                                        Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="segmentId",
                                                                 Name="segmentId",
                                                                 Type=eDataType.varchar
                                                            },
                                                            new SelectorXPath(){XPath="name",
                                                                 Name="name",
                                                                 Type=eDataType.varchar
                                                            },
                                                             new SelectorXPath(){XPath="definition",
                                                                    Name="definition",
                                                                    Type=eDataType.varchar
                                                            },
                                                              new SelectorXPath(){XPath="type",
                                                                    Name="type",
                                                                    Type=eDataType.varchar

                                                            },
                                                              new SelectorXPath(){XPath="created",
                                                                    Name="created",
                                                                    Type=eDataType.datetime
                                                            },
                                                              new SelectorXPath(){XPath="updated",
                                                                    Name="updated",
                                                                    Type=eDataType.datetime
                                                            },
    };
    /// <summary>
    /// Columns for a metadata record. Only id and kind sit directly on the record node; every other
    /// value is read from the attributes child. Each column name is its path with the slash
    /// replaced by an underscore, so attributes/uiName becomes attributes_uiName. The four template
    /// index fields are integer, and allowedInSegments is boolean.
    /// </summary>
    internal static readonly List<Selector> METADATA =  new List<Selector>() {
        new SelectorXPath(){XPath="id",
            Name="id",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="kind",
            Name="kind",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/type",
            Name="attributes_type",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/dataType",
            Name="attributes_dataType",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/group",
            Name="attributes_group",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/status",
            Name="attributes_status",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/uiName",
            Name="attributes_uiName",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/description",
            Name="attributes_description",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/allowedInSegments",
            Name="attributes_allowedInSegments",
            Type=eDataType.boolean
        },
        new SelectorXPath(){XPath="attributes/addedInApiVersion",
            Name="attributes_addedInApiVersion",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/replacedBy",
            Name="attributes_replacedBy",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/calculation",
            Name="attributes_calculation",
            Type=eDataType.varchar
        },
        new SelectorXPath(){XPath="attributes/minTemplateIndex",
            Name="attributes_minTemplateIndex",
            Type=eDataType.integer
        },
        new SelectorXPath(){XPath="attributes/maxTemplateIndex",
            Name="attributes_maxTemplateIndex",
            Type=eDataType.integer
        },
        new SelectorXPath(){XPath="attributes/premiumMinTemplateIndex",
            Name="attributes_premiumMinTemplateIndex",
            Type=eDataType.integer
        },
        new SelectorXPath(){XPath="attributes/premiumMaxTemplateIndex",
            Name="attributes_premiumMaxTemplateIndex",
            Type=eDataType.integer
        },
    };


    /// <summary>
    /// Builds the goalKey delegate for rows whose context node sits two levels below a goal, such
    /// as URL steps and event conditions. A new delegate is created each time this runs, and it
    /// runs once per list that calls it during static initialisation.
    /// </summary>
    private static System.Func<XmlNode, XmlNamespaceManager, object> CreateKeyForParentNodes()
    {
        // The namespace manager argument exists only to match the SelectorFunction delegate
        // signature shared with the other function columns.
        return (n, nsm) => {
      
            // Two ParentNode hops lead from a step or condition element, through its details
            // element, to the goal element. A node nested at any other depth would land on the
            // wrong element.
            var pn = n.ParentNode.ParentNode;
            // SelectSingleNode with a bare name looks only among direct children of the goal
            // element, so an id inside the details elements is not picked up.
            var idNode = pn.SelectSingleNode("id");
            // profileId is read from the same goal element so the key lines up with the one
            // CreateKey builds for GOALS.
            var propId = pn.SelectSingleNode("profileId");
            // When there is no id child, the conditional yields null, and concatenating null in C#
            // adds nothing. A goal with profileId 123 and no id therefore gives "123:", while one
            // with id 7 gives "123:7". profileId is dereferenced without a check, so that child
            // has to be present.
            return propId.InnerText + ":" + (idNode != null ? idNode.InnerText : null);
        };
    }

    /// <summary>
    /// Builds the goalKey delegate for rows whose context node is the goal element itself, which is
    /// the case for GOALS, VISIT_NUM_PAGES and VISIT_TIME_ON_SITE.
    /// </summary>
    private static System.Func<XmlNode, XmlNamespaceManager, object> CreateKey()
    {
        // The returned delegate has the same signature that SelectorFunction.GetValue expects, so
        // it can be assigned directly in a list initialiser.
        return (n, nsm) => {
            // Both lookups are direct-child searches on the goal node, matching the elements that
            // CreateKeyForParentNodes reads from the grandparent.
            var idNode = n.SelectSingleNode("id");
            // profileId comes first in the key, so goals that share an id in different profiles
            // still get distinct keys.
            var propId = n.SelectSingleNode("profileId");
           

            // Both nodes are dereferenced without checks, so the goal element needs both children.
            // With profileId 123 and id 7 the result is "123:7", the same string the child lists
            // produce for that goal's steps and conditions.
            return propId.InnerText + ":" +  idNode.InnerText;
        };
    }


}
