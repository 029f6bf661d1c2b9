/*
 * Names two Code 128 character sets, A and B, numbered 0 and 1.
 */
namespace GenCode128 {
    public enum CodeSet {
        CodeA = 0,
        CodeB = 1,
    }
}
