/*
 * An enum naming three kinds of notice: package, data and model.
 */
namespace RaldaRix.Core.Legal;

public enum NoticeKind { Package, Data, Model }
