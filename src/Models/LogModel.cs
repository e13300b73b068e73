/*
 * An empty model: no fields, only a parameterless constructor.
 */
namespace LogReader.Models {
  class LogModel {

    public LogModel() {
    }
  }
}
