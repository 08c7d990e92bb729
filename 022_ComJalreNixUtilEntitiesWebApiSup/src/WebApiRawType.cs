namespace Com.JalreNix.Util.Entities.WebApiSupport;

/// <summary>
/// Base class for classes with direct WebAPI access, not entity types!
/// </summary>
public abstract class WebApiRawType
{
    /// <summary>
    /// Key used to address the instance from WebAPI.
    /// </summary>
    public long ID {get; set;}
}
