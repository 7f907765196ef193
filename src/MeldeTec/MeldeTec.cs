/*
 * Holds the data used for general-ledger processing: an account entry with its split flags, a
 * per-document result with completed and failed counts, and a map entry linking a document-type
 * name to its source, group and source table. The static factory fills a concurrent dictionary
 * keyed by GLProcess names on first use. It turns a looked-up entry into a GLDocProcessParameter
 * carrying only the source and group. No setup call is needed before the factory is used.
 */
using System.Collections.Concurrent;

using QXLib;

namespace MeldeTec
{
    /// <summary>
    /// GL会計科目表アイテム。
    /// </summary>
    public record struct GLChartOfAccountItem : IEquatable<GLChartOfAccountItem>
    {
        /// <summary>
        /// 勘定科目コード
        /// </summary>
        private string? _accountCode;

        /// <summary>
        /// 勘定科目名1
        /// </summary>
        private string? _name1;

        /// <summary>
        /// 勘定科目名2
        /// </summary>
        private string? _name2;

        /// <summary>
        /// 科目グループ
        /// </summary>
        private int _accountGroup = -1;

        /// <summary>
        /// 部門分け
        /// </summary>
        private bool _isDepartSeparate;

        /// <summary>
        /// プロジェクト分け
        /// </summary>
        private bool _isProjectSeparate;

        /// <summary>
        /// 配賦分け
        /// </summary>
        private bool _isAllocateSeparate;

        /// <summary>
        /// ジョブ分け
        /// </summary>
        private bool _isJobSeparate;

        /// <summary>
        /// 品目分け
        /// </summary>
        private bool _isPartSeparate;

        /// <summary>
        /// 工程分け
        /// </summary>
        private bool _isSideSeparate;

        /// <summary>
        /// 支店分け
        /// </summary>
        private bool _isBranchSeparate;

        /// <summary>
        /// The explicit parameterless constructor makes the field initializer run, so new
        /// GLChartOfAccountItem() starts with AccountGroup at -1; default(GLChartOfAccountItem) or
        /// an array element skips it and leaves AccountGroup at 0. As a record struct, equality
        /// compares every field, including the backing field of IsGLAccess.
        /// </summary>
        public GLChartOfAccountItem()
        {
        }

        /// <summary>
        /// 勘定科目コード
        /// </summary>
        public string? AccountCode
        {
            // Readonly getters let these properties be read through readonly references and in
            // readonly members without the compiler making a defensive copy of the struct.
            readonly get => _accountCode;
            set => _accountCode = value;
        }

        /// <summary>
        /// 勘定科目名1
        /// </summary>
        public string? Name1
        {
            readonly get => _name1;
            set => _name1 = value;
        }

        /// <summary>
        /// 勘定科目名2
        /// </summary>
        public string? Name2
        {
            readonly get => _name2;
            set => _name2 = value;
        }

        /// <summary>
        /// 科目グループ
        /// </summary>
        public int AccountGroup
        {
            // Reads -1 after the parameterless constructor until a group is assigned.
            readonly get => _accountGroup;
            set => _accountGroup = value;
        }

        /// <summary>
        /// 部門分け
        /// </summary>
        public bool IsDepartSeparate
        {
            readonly get => _isDepartSeparate;
            set => _isDepartSeparate = value;
        }

        /// <summary>
        /// プロジェクト分け
        /// </summary>
        public bool IsProjectSeparate
        {
            readonly get => _isProjectSeparate;
            set => _isProjectSeparate = value;
        }

        /// <summary>
        /// 配賦分け
        /// </summary>
        public bool IsAllocateSeparate
        {
            readonly get => _isAllocateSeparate;
            set => _isAllocateSeparate = value;
        }

        /// <summary>
        /// ジョブ分け
        /// </summary>
        public bool IsJobSeparate
        {
            readonly get => _isJobSeparate;
            set => _isJobSeparate = value;
        }

        /// <summary>
        /// 品目分け
        /// </summary>
        public bool IsPartSeparate
        {
            readonly get => _isPartSeparate;
            set => _isPartSeparate = value;
        }

        /// <summary>
        /// 工程分け
        /// </summary>
        public bool IsSideSeparate
        {
            readonly get => _isSideSeparate;
            set => _isSideSeparate = value;
        }

        /// <summary>
        /// 支店分け
        /// </summary>
        public bool IsBranchSeparate
        {
            readonly get => _isBranchSeparate;
            set => _isBranchSeparate = value;
        }

        /// <summary>
        /// 一般会計動作
        /// アクセスが可能かどうか
        /// </summary>
        public bool IsGLAccess { readonly get; set; }
    }

    /// <summary>
    /// GL申請処理結果リストアイテム。
    /// </summary>
    public record GLProcessResultItem
    {
        /// <summary>
        /// 伝票Id
        /// </summary>
        public string DataId { get; set; }

        /// <summary>
        /// 処理済みデータ件数
        /// </summary>
        public int CompleteCount { get; set; }

        /// <summary>
        /// 申請失敗件数
        /// </summary>
        public int FailedCount { get; set; }


        /// <summary>
        /// Sets DataId to an empty string so it is non-null from the start; both counts begin at 0.
        /// </summary>
        public GLProcessResultItem()
        {
            DataId = string.Empty;
        }
    }

    /// <summary>
    /// 会計処理仕訳アイテム。
    /// </summary>
    public record GLProcessItem
    {
        /// <summary>
        /// SEARCH伝票種類の値
        /// </summary>
        public string GLDocumentName { get; set; }

        /// <summary>
        /// GLソースコード
        /// `gl`metadataテーブルのsource列に設定される値
        /// </summary>
        public int GLSource { get; set; }

        /// <summary>
        /// GLグループコード
        /// `gl`metadataテーブルのgroup列に設定される値
        /// </summary>
        public int GLGroup { get; set; }

        /// <summary>
        /// データを作成するテーブル名
        /// </summary>
        public string SourceTableName { get; set; }
            

        /// <summary>
        /// GLSource and GLGroup start at -1, so an entry built in Initialize without an explicit
        /// GLSource keeps -1 for it.
        /// </summary>
        public GLProcessItem()
        {
            GLDocumentName = string.Empty;
            GLSource = -1;
            GLGroup = -1;
            SourceTableName = string.Empty;
        }
    }

    /// <summary>
    /// 会計処理パラメータ生成ファクトリ。
    /// </summary>
    public static class GLProcessFactory
    {
        /// <summary>
        /// Stays null until the first call to CreateGLDocProcessParameter, which triggers
        /// Initialize.
        /// </summary>
        private static ConcurrentDictionary<string, GLProcessItem>? Values;

        /// <summary>
        /// SEARCH伝票種類の値を元に、会計処理のパラメータインスタンスを生成する。
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static GLDocProcessParameter? CreateGLDocProcessParameter(string processName)
        {
            // The map is rebuilt whenever it is missing or empty. Initialize replaces the whole
            // dictionary rather than adding to the existing one.
            if(Values == null || Values.Count == 0)
            {
                Initialize();
            }

            // An unknown or non-matching processName falls through to the final return and yields
            // null. A null stored value also yields null.
            if(Values!.TryGetValue(processName, out GLProcessItem? item))
            {
                if(item == null)
                {
                    return null;
                }

                // Only GLSource and GLGroup are copied. For ARAdvanceDeposit this gives Source 38
                // and GLGroup 40; for ARDeposit it gives Source -1 and GLGroup 5.
                GLDocProcessParameter ret = new GLDocProcessParameter();
                ret.Source = item.GLSource;
                ret.GLGroup = item.GLGroup;
                
                return ret;
            }

            return null;
        }


        private static void Initialize()
        {
            var values = new ConcurrentDictionary<string, GLProcessItem>();
            // TryAdd keeps the first value for a key, so if two GLProcess names were equal, the
            // later entry would be dropped. Only ARAdvanceDeposit sets GLSource here; the others
            // keep -1.
            values.TryAdd(GLProcess.ARDeposit, new GLProcessItem() { GLDocumentName = GLProcess.ARDeposit, GLGroup = 5, SourceTableName = "bcardeposit" });
            values.TryAdd(GLProcess.ARAdvanceDeposit, new GLProcessItem() { GLDocumentName = GLProcess.ARAdvanceDeposit, GLSource = 38, GLGroup = 40, SourceTableName = "bcardepositspecial" });
            values.TryAdd(GLProcess.ARReceipt, new GLProcessItem() { GLDocumentName = GLProcess.ARReceipt, GLGroup = 10, SourceTableName = "bcapinvoice" });
            values.TryAdd(GLProcess.PurchaseInvoice, new GLProcessItem() { GLDocumentName = GLProcess.PurchaseInvoice, GLGroup = 1, SourceTableName = "bcapinvoice" });
            // The dictionary is filled in a local variable first, so Values is assigned only once
            // every entry is present.
            Values = values;
        }


    }
}
