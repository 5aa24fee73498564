namespace AIAssistantClient.Services;

/// <summary>公司/项目数据拉取的结果类别。</summary>
public enum CompanyProjectsOutcome
{
    /// <summary>
    /// Companies and Projects say which list Items holds; Failed is the case that carries Error.
    /// </summary>
    Companies,
    Projects,
    Failed
}
