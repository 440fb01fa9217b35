/*
 * Lowercase-named row shapes: a group with id, title and icon; the same group paired with its
 * class id and title; and a per-student row that carries three lesson values.
 */
namespace IxroVex.Models
{
    public sealed class ExtraTeacherGroupRow
    {
        public int groupid { get; set; }
        public string title { get; set; }
        public string icon { get; set; }
    }

    public sealed class ExtraHomeroomGroupRow
    {
        public int classid { get; set; }
        public string classtitle { get; set; }
        public int groupid { get; set; }
        public string grouptitle { get; set; }
        public string icon { get; set; }
    }

    /// <summary>点名历史矩阵：学生 × 三节课。</summary>
    public sealed class ExtraAttendanceMatrixRow
    {
        public int studentid { get; set; }
        public string student_no { get; set; }
        public string name { get; set; }
        public string sex { get; set; }
        public string photo { get; set; }
        /// <summary>
        /// lesson1 to lesson3 are plain ints whose values this code does not interpret, and the
        /// three fixed fields limit each row to three lessons.
        /// </summary>
        public int lesson1 { get; set; }
        public int lesson2 { get; set; }
        public int lesson3 { get; set; }
    }
}
