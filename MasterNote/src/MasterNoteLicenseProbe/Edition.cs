/*
 * Lists three product editions: Free, Personal and Team.
 */
namespace MasterNoteLicenseProbe;
public enum Edition{Free,Personal,Team}
