namespace AIAssistantClient.Services;

/// <summary>公司/项目数据拉取的结果类别。</summary>
public enum CompanyProjectsOutcome
{
    /// <summary>
    /// Companies and Projects say which list Items holds; Ok is a loaded list of my projects
    /// (possibly empty); Failed is the case that carries Error.
    /// </summary>
    Companies,
    Projects,
    Ok,
    Failed
}
