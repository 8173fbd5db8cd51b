/*
 * Runs PreformDevices.ListAsync against a fake PreForm server and compares the raw JSON of each
 * returned device, then checks that a reply without a devices array throws InvalidDataException.
 */
using System.Text.Json;

namespace BeltaNex.Scanner;

public class PreformTests
{
    [Fact]
    public async Task ListSkipsGroupsAliasesKeptDevicesAndKeepsOnlyAllowedFields()
    {
        // Of four entries, the group and the one without an id are dropped; serial, id,
        // firmware_version and the 129-character tank_material_code are absent from the expected
        // output.
        var answer = "{\"devices\":[{\"id\":\"group-1\",\"device_type\":\"Group\"},{\"product_name\":\"no id\"}," +
            "{\"id\":\"Form4-SN1\",\"serial\":\"Form4-SN1\",\"product_name\":\"Form 4\",\"status\":\"IDLE\",\"ready_to_print_now\":true,\"firmware_version\":{\"major\":1},\"tank_material_code\":\"" + new string('x', 129) + "\"}," +
            "{\"id\":\"Form3-SN2\",\"product_name\":\"Form 3\",\"device_type\":\"FORM-3\"}]}";
        // PreForm's local API is on this machine, at the port the code names.
        using var server = new LocalServer(_ => LocalServer.Json(answer), port: 44388);

        // Comparing raw text checks field order and the sequential aliases exactly.
        var devices = (await PreformDevices.ListAsync(CancellationToken.None)).Select(device => device.GetRawText()).ToList();

        Assert.Equal([
            "{\"device_id_alias\":\"preform-1\",\"product_name\":\"Form 4\",\"status\":\"IDLE\",\"ready_to_print_now\":true}",
            "{\"device_id_alias\":\"preform-2\",\"product_name\":\"Form 3\",\"device_type\":\"FORM-3\"}"], devices);

        // The handler closure reads answer on each request, so this changes the next reply without
        // a new server.
        answer = "{\"printers\":[]}";
        await Assert.ThrowsAsync<InvalidDataException>(() => PreformDevices.ListAsync(CancellationToken.None));
    }
}
