/*
 * Attributes that each carry a type; ReportCompiler creates an instance of the type from the first
 * DataSourceDefinitionAttribute it finds and from every ExportFormatDefinitionAttribute.
 */
using System;

[AttributeUsageAttribute(System.AttributeTargets.Class | System.AttributeTargets.Assembly)]
public class DataSourceDefinitionAttribute : System.Attribute
{
    public System.Type Name;
    public DataSourceDefinitionAttribute(System.Type name)
    {
        Name = name;
    }
}

[AttributeUsageAttribute(System.AttributeTargets.Class | System.AttributeTargets.Assembly)]
public class ExportFormatDefinitionAttribute : System.Attribute
{
    public System.Type Name;
    public ExportFormatDefinitionAttribute(System.Type name)
    {
        Name = name;
    }
}
