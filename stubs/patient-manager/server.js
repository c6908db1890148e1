// Stands in for the patient-manager application: a socket.io server that shows what modules emit
// and emits what the user types on stdin ("<event> <json>" per line); it ends with its input.
const { Server } = require("socket.io");
const readline = require("readline");

const port = Number(process.env.PORT || 3004);
const io = new Server();

io.on("connection", (socket) =>
{
    const moduleID = socket.handshake.query.moduleID;
    console.log(`connected moduleID=${moduleID}`);

    socket.onAny((event, ...args) =>
    {
        console.log(`received ${event} ${JSON.stringify(args)}`);
    });

    socket.on("disconnect", () =>
    {
        console.log(`disconnected moduleID=${moduleID}`);
    });
});

readline.createInterface({ input: process.stdin }).on("line", (line) =>
{
    line = line.trim();
    if (line === "")
        return;

    const space = line.indexOf(" ");
    if (space < 0)
    {
        console.log("error expected \"<event> <json>\"");
        return;
    }

    const event = line.substring(0, space);
    let data;
    try
    {
        data = JSON.parse(line.substring(space + 1));
    }
    catch (e)
    {
        console.log(`error ${e.message}`);
        return;
    }

    io.emit(event, data);
    console.log(`sent ${event}`);
}).on("close", () => process.exit(0));

// No host given: Node listens on "::" with dual stack, so both 127.0.0.1 and ::1 reach it.
io.listen(port);
console.log(`listening port=${port}`);
