using System;
using System.Text;

/// <summary>
/// Basic properties holder
/// </summary>
public class VirtualAgentProps
{
    /// <summary>
    /// Name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Version major.minor.revision (all numbers)
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Type
    /// </summary>
    public VirtualAgentType Type { get; set; }

    /// <summary>
    /// Description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// The name of the file the Virtual Agent was loaded from
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Author
    /// </summary>
    public string Author { get; set; }

    /// <summary>
    /// Constructor A
    /// </summary>
    /// <param name="name"></param>
    /// <param name="version"></param>
    /// <param name="type"></param>
    public VirtualAgentProps(string name, string version, VirtualAgentType type)
    {
        // Unset text properties become empty strings rather than null.
        Name = name;
        Version = version;
        Type = type;
        Description = "";
        Author = "";
        FileName = "";
    }

    /// <summary>
    /// Constructor B
    /// </summary>
    /// <param name="name"></param>
    /// <param name="version"></param>
    /// <param name="type"></param>
    /// <param name="description"></param>
    /// <param name="author"></param>
    public VirtualAgentProps(string name, string version, VirtualAgentType type, string description="", string author="")
    {
        // With three arguments, Constructor A is chosen because it needs no defaults. With five,
        // this one wins over Constructor C, which would still need a default for fileName. With
        // four, this one and C both need defaults, so the call is ambiguous and fails to compile.
        // Naming fileName selects C.
        Name = name;
        Version = version;
        Type = type;
        Description = description;
        Author = author;
        FileName = "";
    }

    /// <summary>
    /// Constructor C 
    /// </summary>
    /// <param name="name"></param>
    /// <param name="version"></param>
    /// <param name="type"></param>
    /// <param name="description"></param>
    /// <param name="author"></param>
    /// <param name="fileName"></param>
    public VirtualAgentProps(string name, string version, VirtualAgentType type, string description = "", string author = "", string fileName = "")
    {
        // The only constructor that sets FileName. The others leave it empty.
        Name = name;
        Version = version;
        Type = type;
        Description = description;
        Author = author;
        FileName = fileName;
    }

    /// <summary>
    /// Pretty print props
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        // Prints Name, Version, Type, Author, Description in that order and leaves FileName out.
        // For example, Name "Echo", Version "1.2.3" and an empty Author and Description give
        // "Echo, version 1.2.3, type <Type>, by , ", with the trailing separators still present.
        // Version is printed as stored; nothing here parses or checks it.
        sb.AppendFormat("{0}, version {1}, type {2}, by {3}, {4}", Name, Version, Type, Author, Description);
        return sb.ToString();
    }
}
