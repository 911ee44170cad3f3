// Stand-in for the platform: the report layout classes (the layout the report engine reads).
using System.Collections.Generic;

namespace Cloud.Public.Entity
{
    public enum EnumDefineReport
    {
        Report_Detail,
        Cross,
        CrossReport,
        CROSS,
        Plan
    }

    public enum EnumFieldSummany
    {
        Other,
        Sum,
        Group,
        GroupBy,
        Summany,
        COUNT,
        SUM
    }

    /// <summary>
    /// One report column. The callers pass IsGroup, IsSort, IsValue as true, true, false on the row-grouping
    /// dimensions and false, false, true on the value columns; the stand-in only stores what it is given.
    /// </summary>
    public class CustomReportFields
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public EnumFieldSummany Summany { get; set; }
        public string SortExpression { get; set; }
        public bool IsGroup { get; set; }
        public bool IsSort { get; set; }
        public bool IsValue { get; set; }
        public bool ExtraFlag { get; set; }
        public string ExtraText1 { get; set; }
        public string ExtraText2 { get; set; }

        public CustomReportFields(int id, int parentId, string fieldName, string caption, int width, EnumFieldSummany summany,
            string sortExpression = "", bool isGroup = false, bool isSort = false, bool isValue = false,
            bool extraFlag = false, string extraText1 = "", string extraText2 = "")
        {
            Id = id;
            ParentId = parentId;
            FieldName = fieldName;
            Caption = caption;
            Width = width;
            Summany = summany;
            SortExpression = sortExpression;
            IsGroup = isGroup;
            IsSort = isSort;
            IsValue = isValue;
            ExtraFlag = extraFlag;
            ExtraText1 = extraText1;
            ExtraText2 = extraText2;
        }

        /// <summary>The form with a text, not a flag, after the three flags: the flag stays false.</summary>
        public CustomReportFields(int id, int parentId, string fieldName, string caption, int width, EnumFieldSummany summany,
            string sortExpression, bool isGroup, bool isSort, bool isValue, string extraText1, string extraText2 = "")
            : this(id, parentId, fieldName, caption, width, summany, sortExpression, isGroup, isSort, isValue, false, extraText1, extraText2)
        {
        }
    }

    public class CustomReportFieldsArray : List<CustomReportFields>
    {
        /// <summary>The first field with this id, or null.</summary>
        public CustomReportFields GetCrossItem(int id)
        {
            return Find(f => f.Id == id);
        }

        /// <summary>The first field with this id, or null.</summary>
        public CustomReportFields GetSummanyItem(int id)
        {
            return Find(f => f.Id == id);
        }
    }

    /// <summary>A report layout: its fields, its cross and sum fields and the method (report_query) that serves the rows.</summary>
    public class DefineReportRegister
    {
        public bool bycross { get; set; }
        public EnumDefineReport report_type { get; set; }
        public string report_query { get; set; }
        public string CustomOrderFields { get; set; }
        public List<CustomReportFields> group_fields { get; } = new List<CustomReportFields>();
        public List<CustomReportFields> cross_fields { get; } = new List<CustomReportFields>();
        public List<CustomReportFields> summany_fields { get; } = new List<CustomReportFields>();

        public void AddGroupFields(CustomReportFieldsArray fields)
        {
            group_fields.AddRange(fields);
        }

        public void AddCrossFields(CustomReportFields[] fields)
        {
            cross_fields.AddRange(fields);
        }

        public void AddSummanyFields(CustomReportFields[] fields)
        {
            summany_fields.AddRange(fields);
        }
    }

    /// <summary>One field of a query screen.</summary>
    public class CloudFieldEntity
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public string FieldType { get; set; }
        public int Width { get; set; }
    }
}

namespace Cloud.Public.BusinessLogic.report
{
    using Cloud.Public.Entity;

    public class BLReportBaseFieldsAttr
    {
        /// <summary>
        /// The style's brand, year, season and category on this alias, as row-grouping dimensions.
        /// The flag's meaning is not known here (every caller passes true); the stand-in ignores it.
        /// </summary>
        public CustomReportFieldsArray GetStyleFields(string alias, bool flag)
        {
            return new CustomReportFieldsArray
            {
                new CustomReportFields(2101, 0, alias + ".brand_id", "品牌", 80, EnumFieldSummany.Other, alias + ".brand_id", true, true, false),
                new CustomReportFields(2102, 0, alias + ".year_id", "年份", 80, EnumFieldSummany.Other, alias + ".year_id", true, true, false),
                new CustomReportFields(2103, 0, alias + ".season_id", "季节", 80, EnumFieldSummany.Other, alias + ".season_id", true, true, false),
                new CustomReportFields(2104, 0, alias + ".xl_id", "类别", 80, EnumFieldSummany.Other, alias + ".xl_id", true, true, false)
            };
        }
    }
}

namespace Cloud.Public.DataAccess.report
{
    /// <summary>No type of this namespace is called; it is here so that `using Cloud.Public.DataAccess.report;` compiles.</summary>
    public static class DAReportFields
    {
    }
}
